/*
 * Drives a wallet inquiry screen that finds a student or staff member by typed query or hardware
 * card read and shows the result for a limited time. A typed query goes through
 * ExecuteSearchAsync, which uses the central API while the network watcher reports online and
 * falls back to the local repository. One match opens through SelectCustomerAsync, several fill
 * SearchResults, and none leads to an exact card inquiry. Each found result is written back to the
 * local store, and a one-second timer counts RemainingSeconds down to ResetState. Sync engine
 * updates refresh the shown balance in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;
using MitaRix.DesktopPos.Synchronization;
using MitaRix.DesktopPos.ViewModels.Common;

namespace MitaRix.DesktopPos.ViewModels;

public class InquiryViewModel : ObservableObject
{
    private readonly IPosApiService _apiService;
    private readonly ILocalStudentRepository _studentRepo;
    private readonly INetworkWatcher _networkWatcher;
    private readonly PosSettings _settings;
    /// <summary>
    /// Counts down the time a result stays on screen; it is created in the constructor, so its
    /// ticks run on that thread's dispatcher.
    /// </summary>
    private readonly DispatcherTimer _autoResetTimer;
    private readonly ISyncEngine _syncEngine;
    
    private string _cardInput = string.Empty;
    public string CardInput
    {
        get => _cardInput;
        set => SetProperty(ref _cardInput, value);
    }

    private WalletInquiryModel? _inquiryResult;
    public WalletInquiryModel? InquiryResult
    {
        get => _inquiryResult;
        set
        {
            if (SetProperty(ref _inquiryResult, value))
            {
                // HasResult is computed, so it is announced here whenever the result reference
                // changes.
                OnPropertyChanged(nameof(HasResult));
            }
        }
    }

    public bool HasResult => InquiryResult != null;

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    private int _remainingSeconds;
    public int RemainingSeconds
    {
        get => _remainingSeconds;
        set => SetProperty(ref _remainingSeconds, value);
    }

    private ObservableCollection<CustomerSearchResult> _searchResults = new();

    public ObservableCollection<CustomerSearchResult> SearchResults
    {
        get => _searchResults;
        set
        {
            if (SetProperty(ref _searchResults, value))
            {
                // Only replacing the collection reaches this setter; callers that Clear it in
                // place must raise HasSearchResults themselves.
                OnPropertyChanged(nameof(HasSearchResults));
            }
        }
    }

    public bool HasSearchResults => SearchResults != null && SearchResults.Any();

    public ICommand SearchCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand SelectCustomerCommand { get; }

    public InquiryViewModel(
        IPosApiService apiService, 
        ILocalStudentRepository studentRepo,
        ISyncEngine syncEngine,
        INetworkWatcher networkWatcher, 
        PosSettings settings)
    {
        _apiService = apiService;
        _studentRepo = studentRepo;
        _syncEngine = syncEngine;
        _networkWatcher = networkWatcher;
        _settings = settings;

        SearchCommand = new AsyncRelayCommand(ExecuteSearchAsync);
        ClearCommand = new RelayCommand(ResetState);
        // A parameter that is not a CustomerSearchResult becomes null and SelectCustomerAsync
        // ignores it.
        SelectCustomerCommand = new AsyncRelayCommand(p => SelectCustomerAsync(p as CustomerSearchResult));

        _autoResetTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _autoResetTimer.Tick += (s, e) =>
        {
            // The timer ends at 1, not 0. With AutoResetInquirySeconds = 3, ticks give 2, then 1,
            // and the third tick calls ResetState, so the result shows for about three seconds.
            if (RemainingSeconds > 1)
            {
                RemainingSeconds--;
            }
            else
            {
                ResetState();
            }
        };

        _syncEngine.StudentsUpdated += async () =>
        {
            // The result is read once, since the screen may reset it while this runs, and a failed
            // lookup only drops this refresh: an exception would end the program here.
            var shown = InquiryResult;
            if (shown != null)
            {
                WalletInquiryModel? refreshed = null;
                try { refreshed = await _studentRepo.FindStudentByIdAsync(shown.SubjectId); } catch { }
                if (refreshed != null)
                {
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        // The screen may have moved to another person while the lookup ran, so
                        // only a matching subject is updated.
                        if (InquiryResult != null && InquiryResult.SubjectId == refreshed.SubjectId)
                        {
                            InquiryResult.Balance = refreshed.Balance;
                            // The same object is mutated, so the setter would see no change; the
                            // property is announced explicitly for the view to re-read the
                            // balance.
                            OnPropertyChanged(nameof(InquiryResult));
                        }
                    });
                }
            }
        };
    }

    /// <summary>
    /// HID USB RFID okuyucudan gelen öğrenci/personel kartını anında InquiryResult'a işler.
    /// Artık manuel "Sorgula" tuşuna basmaya gerek kalmadan panelde doğrudan açılır!
    /// </summary>
    public void HandleHardwareCustomerScanned(WalletInquiryModel customer)
    {
        // Calls from a reader thread are re-run on the UI thread. With no application object, the
        // method runs on the calling thread.
        var app = System.Windows.Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => HandleHardwareCustomerScanned(customer));
            return;
        }

        ErrorMessage = string.Empty;

        // Önceki arama sonuçlarını siler
        SearchResults.Clear();
        // Clear bypasses the SearchResults setter, so the dependent flag is raised here.
        OnPropertyChanged(nameof(HasSearchResults));

        // Donanım tetiklemeli hızlı okutmada doğrudan sonuç ekranına düşer
        InquiryResult = customer;

        // Otomatik sıfırlamayı tetikle
        if (_settings.AutoResetInquirySeconds > 0)
        {
            // A new scan restarts the countdown at the full setting; with a setting of 0 the timer
            // is not started and the result stays until cleared.
            RemainingSeconds = _settings.AutoResetInquirySeconds;
            _autoResetTimer.Start();
        }
    }

    public async Task ExecuteSearchAsync()
    {
        // Blank input leaves the current result, list and timer untouched.
        if (string.IsNullOrWhiteSpace(CardInput)) return;

        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            // Stopping first keeps a running countdown from clearing the screen while the new
            // query is in progress.
            _autoResetTimer.Stop(); // Yeni sorgu girildiğinde sayacı durdur
            InquiryResult = null; // Önceki sonucu temizle
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));

            string query = CardInput.Trim();
            // The box is emptied at once so the next card read starts from an empty field.
            CardInput = string.Empty; // Kart no/arama metin kutusunu sıfırla

            // 1. CANLI MOD: İnternet/LAN açıksa merkezi API'de kişi ara
            List<CustomerSearchResult> dbResults = new();
            if (_networkWatcher.IsOnline)
            {
                // Exceptions here are not caught locally; they reach the outer catch and show as a
                // search error.
                dbResults = await _apiService.SearchCustomersAsync(query);
            }

            // 2. ÇEVRİMDIŞI MOD (FALLBACK): LAN kapalı veya canlı API boşsa offline veritabanını tara
            if (!dbResults.Any())
            {
                // The local search runs both when offline and when the online search found nobody.
                dbResults = await _studentRepo.SearchAccountsLocallyAsync(query);
            }

            // The match count picks the path: 1 opens the person, more than 1 lists them, 0 falls
            // through to the exact card inquiry.
            if (dbResults.Count == 1)
            {
                // Tek kişi bulundu, doğrudan seçip detayını aç!
                await SelectCustomerAsync(dbResults[0]);
                return;
            }
            else if (dbResults.Count > 1)
            {
                // Birden fazla sonuç bulundu (İsim soyisim araması)
                SearchResults = new ObservableCollection<CustomerSearchResult>(dbResults);
                OnPropertyChanged(nameof(HasSearchResults));
                return;
            }

            // 3. Kart UID veya Tam Kart Numarasından doğrudan kesin cüzdan bakiyesi sorgula
            WalletInquiryModel? result = null;
            if (_networkWatcher.IsOnline)
            {
                // A failed online inquiry counts as not found, so the local copy is still tried.
                try { result = await _apiService.InquiryAsync(query); } catch { result = null; }
            }

            // Çevrimiçi bulunamazsa yerel veritabanına bak
            if (result == null || !result.Found)
            {
                var offlineResult = await _studentRepo.FindStudentAsync(query);
                if (offlineResult != null && offlineResult.Found)
                {
                    result = offlineResult;
                    // UI metnine '(Çevrimdışı Önbellek)' eklenmediyse ekle
                    if (!result.ClassName.Contains("Çevrimdışı"))
                    {
                        // Marks the class text as coming from the offline cache, e.g. "9-A" gains
                        // the suffix after a space and an empty value becomes the suffix alone.
                        // The Contains check keeps a reused object from getting it twice.
                        result.ClassName = string.IsNullOrWhiteSpace(result.ClassName)
                            ? "(Çevrimdışı Önbellek)"
                            : $"{result.ClassName} (Çevrimdışı Önbellek)";
                    }
                }
            }

            if (result != null && result.Found)
            {
                InquiryResult = result;
                ErrorMessage = string.Empty;

                // Sonucu engelli ürünleriyle birlikte yerel önbelleğe kaydet
                try { 

                    // Missing SubjectType is stored as "Student", and a missing TypeLabel is
                    // derived from whether the type is "Staff".
                    var localDto = new LocalStudentDto
                {
                    Id = result.SubjectId,
                    SubjectType = result.SubjectType ?? "Student",
                    TypeLabel = result.TypeLabel ?? (result.SubjectType == "Staff" ? "Personel" : "Öğrenci"),
                    FullName = result.FullName,
                    SchoolNumber = result.SchoolNumber,
                    ClassName = result.ClassName,
                    NfcCardUid = result.CardUid,
                    CachedBalance = result.Balance,
                    DailySpendingLimit = result.DailyLimit,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O")
                };
                    // A person without blocked products is stored with an empty list, not left out
                    // of the map.
                    await _studentRepo.UpsertStudentsAsync([localDto], new Dictionary<Guid, List<BlockedProductInfo>>
                {
                    { result.SubjectId, result.BlockedProducts ?? new List<BlockedProductInfo>() }
                });
                
                // Any failure while caching is swallowed, so the result already on screen stays.
                var refreshed = await _studentRepo.FindStudentByIdAsync(result.SubjectId);
                if (refreshed != null)
                {
                    result = refreshed;
                } 
                } catch {}
            

                // With a setting of 0 no countdown runs and the result stays until Clear or a new
                // search.
                if (_settings.AutoResetInquirySeconds > 0)
                {
                    RemainingSeconds = _settings.AutoResetInquirySeconds;
                    _autoResetTimer.Start();
                }
            }
            else
            {
                InquiryResult = null;
                ErrorMessage = "Bu arama kriteri veya kart ile kayıtlı öğrenci/personel bulunamadı.";
            }
        }
        catch (Exception ex)
        {
            InquiryResult = null;
            // Any exception not handled above ends here, and the screen shows no result.
            ErrorMessage = $"Sorgulama hatası: {ex.Message}";
        }
        finally
        {
            // Also runs after the early returns for one or several matches, since they are inside
            // the try.
            IsLoading = false;
        }
    }

    public async Task SelectCustomerAsync(CustomerSearchResult? customer)
    {
        // A null selection is ignored without changing any state.
        if (customer == null) return;

        try
        {
            // Unlike ExecuteSearchAsync, the previous result and timer are not reset first; if the
            // lookup fails, InquiryResult keeps its earlier value.
            IsLoading = true;
            ErrorMessage = string.Empty;
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));

            WalletInquiryModel? result = null;

            if (_networkWatcher.IsOnline)
            {
                // As in the card lookup, a failed online lookup is treated as not found so the local
                // copy is still tried.
                try { result = await _apiService.InquiryAsync(customer.Identifier, customer.Id, customer.SubjectType); } catch { result = null; }
            }

            if (result == null || !result.Found)
            {
                // The local lookup uses the subject id from the search result, not the card
                // identifier.
                result = await _studentRepo.FindStudentByIdAsync(customer.Id);
            }

            if (result != null && result.Found)
            {
                InquiryResult = result;

                // Seçilen kişiyi engelli ürünleriyle birlikte yerel önbelleğe kaydet
                try { 
                    var localDto = new LocalStudentDto
                {
                    Id = result.SubjectId,
                    SubjectType = result.SubjectType ?? "Student",
                    TypeLabel = result.TypeLabel ?? (result.SubjectType == "Staff" ? "Personel" : "Öğrenci"),
                    FullName = result.FullName,
                    SchoolNumber = result.SchoolNumber,
                    ClassName = result.ClassName,
                    NfcCardUid = result.CardUid,
                    CachedBalance = result.Balance,
                    DailySpendingLimit = result.DailyLimit,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O")
                };
                // Same write-back as the card inquiry path: the found person and blocked products
                // go to the local store, and failures are swallowed.
                await _studentRepo.UpsertStudentsAsync([localDto], new Dictionary<Guid, List<BlockedProductInfo>>
                {
                    { result.SubjectId, result.BlockedProducts ?? new List<BlockedProductInfo>() }
                });
                
                var refreshed = await _studentRepo.FindStudentByIdAsync(result.SubjectId);
                if (refreshed != null)
                {
                    result = refreshed;
                } 
                } catch { }
                
                // Starts or restarts the countdown at the full setting when it is positive.
                if (_settings.AutoResetInquirySeconds > 0)
                {
                    RemainingSeconds = _settings.AutoResetInquirySeconds;
                    _autoResetTimer.Start();
                }
            }
            else
            {
                // Reached when neither the API nor the local store returned a found record for the
                // selected id.
                ErrorMessage = "Seçilen kişinin detayları getirilemedi.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Kişi detayı hatası: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void ResetState()
    {
        // Stopping first ends the countdown; ResetState also runs from the final tick itself.
        _autoResetTimer.Stop();
        InquiryResult = null;
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        CardInput = string.Empty;
        ErrorMessage = string.Empty;
        // Zero marks that no countdown is running.
        RemainingSeconds = 0;
    }
}
