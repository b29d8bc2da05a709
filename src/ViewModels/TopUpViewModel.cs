/*
 * Runs a cashier screen that adds to or takes from a person's wallet balance. A lookup searches
 * through the API when the network watcher reports online, and through the local repository when
 * offline or when the API finds nothing. It stores one WalletInquiryModel in IdentifiedCustomer.
 * Submitting reads IdentifiedCustomer, TopUpAmount and IsTopUpMode and sends the operation to the
 * API, or queues it in the outbox when the server cannot be reached. It then adjusts the locally
 * cached balance and builds, and optionally prints, a receipt. A customer must be identified
 * before submitting, and balance updates from the sync engine refresh the shown customer in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;
using MitaRix.DesktopPos.Synchronization;
using MitaRix.DesktopPos.ViewModels.Common;

namespace MitaRix.DesktopPos.ViewModels
{
    /// <summary>
    /// Holds the bindable state for one operation at a time. The single TopUpAmount is the amount
    /// to add in top-up mode and the amount to remove in deduct mode, and every command acts on
    /// whatever customer IdentifiedCustomer holds when it runs.
    /// </summary>
    public class TopUpViewModel : ObservableObject
    {
        private readonly IPosApiService _apiService;
        private readonly ILocalStudentRepository _studentRepo;
        private readonly IOutboxRepository _outboxRepo;
        private readonly ISyncEngine _syncEngine;
        /// <summary>
        /// IsOnline is read afresh in each lookup, selection and submit, so a change in
        /// connectivity takes effect on the next action.
        /// </summary>
        private readonly INetworkWatcher _networkWatcher;
        private readonly IReceiptPrinterService _printerService;
        /// <summary>
        /// Read for receipt generation and for the AutoPrintReceipt and ShowReceiptModal switches
        /// after each successful or queued operation.
        /// </summary>
        private readonly PosSettings _settings;

        private string _cardInput = string.Empty;
        private WalletInquiryModel? _identifiedCustomer;
        /// <summary>
        /// Starting amount proposed on a fresh screen; ResetState restores the same 50.
        /// </summary>
        private decimal _topUpAmount = 50m;
        /// <summary>
        /// Default payment method, sent with online top-ups and written into queued top-up entries.
        /// </summary>
        private string _selectedPaymentMethod = "Nakit";
        private string _note = string.Empty;
        private bool _isLoading;
        private string _statusMessage = string.Empty;
        private bool _isErrorMessage;
        private bool _isReceiptModalOpen;
        private string _receiptContent = string.Empty;

        /// <summary>
        /// Replaced as a whole when a lookup finds more than one match, and cleared in place before
        /// each lookup or selection. Clearing does not go through the setter, so the callers raise
        /// HasSearchResults themselves.
        /// </summary>
        private ObservableCollection<CustomerSearchResult> _searchResults = new();
        public ObservableCollection<CustomerSearchResult> SearchResults
        {
            get => _searchResults;
            set
            {
                if (SetProperty(ref _searchResults, value))
                {
                    OnPropertyChanged(nameof(HasSearchResults));
                }
            }
        }

        /// <summary>
        /// Computed on every read, so the view sees a change only when its notification is raised,
        /// as the setter and both lookup methods do.
        /// </summary>
        public bool HasSearchResults => SearchResults != null && SearchResults.Any();

        public string CardInput
        {
            get => _cardInput;
            set => SetProperty(ref _cardInput, value);
        }

        public WalletInquiryModel? IdentifiedCustomer
        {
            get => _identifiedCustomer;
            set
            {
                // Only HasIdentifiedCustomer is re-announced here, although the estimate also
                // depends on the customer's balance. Every place that assigns a customer therefore
                // raises the estimate notifications itself.
                if (SetProperty(ref _identifiedCustomer, value))
                {
                    OnPropertyChanged(nameof(HasIdentifiedCustomer));
                }
            }
        }

        public bool HasIdentifiedCustomer => IdentifiedCustomer != null;

        private bool _isTopUpMode = true;
        public bool IsTopUpMode
        {
            get => _isTopUpMode;
            set
            {
                // Switching mode changes every label and the estimate formula, so all dependent
                // computed properties are re-announced. Setting the current value again raises
                // nothing.
                if (SetProperty(ref _isTopUpMode, value))
                {
                    OnPropertyChanged(nameof(IsDeductMode));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
                    OnPropertyChanged(nameof(OperationTitle));
                    OnPropertyChanged(nameof(AmountLabel));
                    OnPropertyChanged(nameof(EstimatedLabel));
                    OnPropertyChanged(nameof(SubmitButtonText));
                }
            }
        }

        public bool IsDeductMode => !IsTopUpMode;

        /// <summary>
        /// Default reason, sent with online deductions and stored as the payment method of queued
        /// deductions.
        /// </summary>
        private string _selectedDeductReason = "Nakit İade";
        public string SelectedDeductReason
        {
            get => _selectedDeductReason;
            set => SetProperty(ref _selectedDeductReason, value);
        }

        /// <summary>
        /// These four texts are re-announced only from the IsTopUpMode setter, since the mode is
        /// their only input.
        /// </summary>
        public string OperationTitle => IsTopUpMode ? "Bakiye Yükleme (Vezne)" : "Bakiye Düşürme / İade (Vezne)";
        public string AmountLabel => IsTopUpMode ? "Yüklenecek Tutar" : "Düşülecek Tutar";
        public string EstimatedLabel => IsTopUpMode ? "Tahmini Yeni Bakiye:" : "Tahmini Kalan Bakiye:";
        public string SubmitButtonText => IsTopUpMode ? "✓ Bakiyeyi Yükle ve Makbuz Oluştur" : "➖ Bakiyeyi Düşür ve Makbuz Oluştur";

        public decimal TopUpAmount
        {
            get => _topUpAmount;
            set
            {
                if (SetProperty(ref _topUpAmount, value))
                {
                    OnPropertyChanged(nameof(FormattedTopUpAmount));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
                }
            }
        }

        /// <summary>
        /// Formatted with N2 in the current culture, so the amount always shows two decimals.
        /// </summary>
        public string FormattedTopUpAmount => $"{TopUpAmount:N2} ₺";

        /// <summary>
        /// Without a customer the balance counts as 0. With a balance of 30 and an amount of 50,
        /// top-up mode gives 80, while deduct mode gives 30 - 50 = -20, clamped to 0. The clamp
        /// affects only this preview, because ExecuteDeductAsync refuses amounts above the balance.
        /// </summary>
        public decimal EstimatedNewBalance
        {
            get
            {
                if (IsTopUpMode)
                {
                    return (IdentifiedCustomer?.Balance ?? 0m) + TopUpAmount;
                }
                return Math.Max(0m, (IdentifiedCustomer?.Balance ?? 0m) - TopUpAmount);
            }
        }

        public string FormattedEstimatedNewBalance => $"{EstimatedNewBalance:N2} ₺";

        public string SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            set => SetProperty(ref _selectedPaymentMethod, value);
        }

        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        /// <summary>
        /// True while a lookup, selection or submit runs; each of those methods resets it in its
        /// finally block.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsErrorMessage
        {
            get => _isErrorMessage;
            set => SetProperty(ref _isErrorMessage, value);
        }

        /// <summary>
        /// Opened after a successful or queued operation only when the ShowReceiptModal setting is
        /// on.
        /// </summary>
        public bool IsReceiptModalOpen
        {
            get => _isReceiptModalOpen;
            set => SetProperty(ref _isReceiptModalOpen, value);
        }

        /// <summary>
        /// Holds the text of the last receipt, which PrintCurrentReceiptCommand prints again.
        /// </summary>
        public string ReceiptContent
        {
            get => _receiptContent;
            set => SetProperty(ref _receiptContent, value);
        }

        public ICommand LookupCustomerCommand { get; }
        public ICommand SetAmountCommand { get; }
        public ICommand AddAmountCommand { get; }
        public ICommand SetPaymentMethodCommand { get; }
        public ICommand SubmitTopUpCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand CloseReceiptModalCommand { get; }
        public ICommand PrintCurrentReceiptCommand { get; }
        public ICommand SelectCustomerCommand { get; }
        public ICommand SetTopUpModeCommand { get; }
        public ICommand SetDeductModeCommand { get; }
        public ICommand SetDeductReasonCommand { get; }
        public ICommand SetAllBalanceCommand { get; }

        public TopUpViewModel(
            IPosApiService apiService,
            ILocalStudentRepository studentRepo,
            IOutboxRepository outboxRepo,
            ISyncEngine syncEngine,
            INetworkWatcher networkWatcher,
            IReceiptPrinterService printerService,
            PosSettings settings)
        {
            _apiService = apiService;
            _studentRepo = studentRepo;
            _outboxRepo = outboxRepo;
            _syncEngine = syncEngine;
            _networkWatcher = networkWatcher;
            _printerService = printerService;
            _settings = settings;

            LookupCustomerCommand = new AsyncRelayCommand(LookupCustomerAsync);

            // Parses the parameter with decimal.TryParse in the current culture, so "100" sets
            // 100. A non-string or unparsable parameter leaves the amount unchanged.
            SetAmountCommand = new RelayCommand(param =>
            {
                if (param is string amountStr && decimal.TryParse(amountStr, out decimal amount))
                {
                    TopUpAmount = amount;
                }
            });

            // Adds to the amount rather than replacing it: with 50 shown, "20" gives 70. A
            // negative string lowers it, and both submit paths reject a result of 0 or less.
            AddAmountCommand = new RelayCommand(param =>
            {
                if (param is string amountStr && decimal.TryParse(amountStr, out decimal amount))
                {
                    TopUpAmount += amount;
                }
            });

            SetPaymentMethodCommand = new RelayCommand(param =>
            {
                if (param is string method)
                {
                    SelectedPaymentMethod = method;
                }
            });

            // A single command serves both modes, and ExecuteOperationAsync chooses the operation
            // when it runs.
            SubmitTopUpCommand = new AsyncRelayCommand(ExecuteOperationAsync);

            ResetCommand = new RelayCommand(() =>
            {
                ResetState();
            });

            // Only a CustomerSearchResult parameter starts a selection; anything else is ignored.
            SelectCustomerCommand = new AsyncRelayCommand(async (param) =>
            {
                if (param is CustomerSearchResult candidate)
                {
                    await SelectCustomerAsync(candidate);
                }
            });

            SetTopUpModeCommand = new RelayCommand(() => IsTopUpMode = true);
            SetDeductModeCommand = new RelayCommand(() => IsTopUpMode = false);
            SetDeductReasonCommand = new RelayCommand(param =>
            {
                if (param is string reason) SelectedDeductReason = reason;
            });
            // Fills in the whole current balance, for example to deduct everything. It does
            // nothing without a customer, and in top-up mode it sets the amount to add to the
            // balance as well.
            SetAllBalanceCommand = new RelayCommand(() =>
            {
                if (IdentifiedCustomer != null)
                {
                    TopUpAmount = IdentifiedCustomer.Balance;
                }
            });

            CloseReceiptModalCommand = new RelayCommand(() =>
            {
                IsReceiptModalOpen = false;
            });

            // Prints ReceiptContent as it stands, which is empty until the first operation
            // completes.
            PrintCurrentReceiptCommand = new RelayCommand(() =>
            {
                _printerService.PrintReceipt(ReceiptContent);
            });

            // Sync external balance updates
            _syncEngine.StudentsUpdated += async () =>
            {
                // The customer is read once, since the screen may reset it while this runs, and a
                // failed lookup only drops this refresh: an exception would end the program here.
                var shown = IdentifiedCustomer;
                if (shown != null)
                {
                    WalletInquiryModel? refreshed = null;
                    try { refreshed = await _studentRepo.FindStudentByIdAsync(shown.SubjectId); } catch { }
                    if (refreshed != null)
                    {
                        // The repository call may finish off the UI thread, so the change is
                        // applied through the dispatcher. The SubjectId check skips the refresh
                        // when a different customer, or none, was chosen in the meantime.
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            if (IdentifiedCustomer != null && IdentifiedCustomer.SubjectId == refreshed.SubjectId)
                            {
                                // Balance is changed on the existing object and the setter is not
                                // used, so the notifications for the customer and the estimate are
                                // raised by hand.
                                IdentifiedCustomer.Balance = refreshed.Balance;
                                OnPropertyChanged(nameof(IdentifiedCustomer));
                                OnPropertyChanged(nameof(EstimatedNewBalance));
                                OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
                            }
                        });
                    }
                }
            };
        }

        /// <summary>
        /// Sets the customer identified by a hardware card scan as the current customer.
        /// </summary>
        public void HandleHardwareCustomerScanned(WalletInquiryModel customer)
        {
            // Ensure we are on the UI thread
            var app = System.Windows.Application.Current;
            // When called from another thread, the method reruns itself synchronously on the UI
            // thread and returns. Without a running Application it runs on the caller's thread.
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => HandleHardwareCustomerScanned(customer));
                return;
            }

            // Auto-identify the customer from the hardware scan
            IdentifiedCustomer = customer;
            // Shows the scanned card's UID in the input box, replacing whatever was typed there.
            CardInput = customer.CardUid;
            StatusMessage = $"Tanındı: {customer.FullName} (Bakiye: {customer.Balance:N2} ₺)";
            IsErrorMessage = false;
            
            // IdentifiedCustomer's setter announces only HasIdentifiedCustomer, so the estimate is
            // re-announced here for the new balance.
            OnPropertyChanged(nameof(EstimatedNewBalance));
            OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
        }

        private async Task LookupCustomerAsync()
        {
            // Blank or whitespace-only input does nothing, and the previous results and customer
            // stay as they are.
            if (string.IsNullOrWhiteSpace(CardInput))
                return;

            try
            {
                IsLoading = true;
                StatusMessage = "Kişi aranıyor...";
                IsErrorMessage = false;
                SearchResults.Clear();
                OnPropertyChanged(nameof(HasSearchResults));

                string searchQuery = CardInput.Trim();
                // The query is already kept in searchQuery, so the box can be cleared at once and
                // is ready for the next scan while the search runs.
                CardInput = string.Empty; // Reset field immediately

                List<CustomerSearchResult> results = new();

                // An exception from the online search is not caught here. It ends in the catch
                // below, which shows an error without trying the local search.
                if (_networkWatcher.IsOnline)
                {
                    results = await _apiService.SearchCustomersAsync(searchQuery);
                }

                // Fallback to locally synchronized SQLite if no results from network (or offline)
                if (!results.Any())
                {
                    // The local search also runs when the API answered with an empty list, not
                    // only when offline.
                    results = await _studentRepo.SearchAccountsLocallyAsync(searchQuery);
                }

                // A single hit goes straight to SelectCustomerAsync, which sets and clears
                // IsLoading itself before this method's finally block clears it again.
                if (results.Count == 1)
                {
                    // Single result found, select directly without showing list
                    await SelectCustomerAsync(results[0]);
                }
                else if (results.Count > 1)
                {
                    // Multiple results found, show selection list to the user
                    SearchResults = new ObservableCollection<CustomerSearchResult>(results);
                    // Assigning the collection already raises HasSearchResults in the setter; this
                    // line raises it once more.
                    OnPropertyChanged(nameof(HasSearchResults));
                    StatusMessage = $"{results.Count} kişi bulundu, lütfen yükleme yapılacak kişiyi seçin.";
                }
                else
                {
                    // No results found
                    WalletInquiryModel? customer = null;
                    // With no search hits, the raw query is tried as a direct inquiry. An API
                    // failure here is swallowed, so the local record is still tried.
                    if (_networkWatcher.IsOnline)
                    {
                        try
                        {
                            customer = await _apiService.InquiryAsync(searchQuery);
                        }
                        catch
                        {
                            customer = null;
                        }
                    }

                    if (customer == null || !customer.Found)
                    {
                        var localCustomer = await _studentRepo.FindStudentAsync(searchQuery);
                        if (localCustomer != null && localCustomer.Found)
                        {
                            customer = localCustomer;
                            // Marks a cached record so the cashier sees that the data came from
                            // local storage. The Contains check keeps an already marked name from
                            // being marked twice: "10-A" becomes "10-A (Çevrimdışı Önbellek)", and
                            // an empty class becomes "(Çevrimdışı Önbellek)".
                            if (!customer.ClassName.Contains("Çevrimdışı"))
                            {
                                customer.ClassName = string.IsNullOrWhiteSpace(customer.ClassName) 
                                    ? "(Çevrimdışı Önbellek)" 
                                    : customer.ClassName + " (Çevrimdışı Önbellek)";
                            }
                        }
                    }

                    // A non-null answer with Found false counts as not found, the same as null.
                    if (customer != null && customer.Found)
                    {
                        IdentifiedCustomer = customer;
                        StatusMessage = "Tanındı: " + customer.FullName;
                        IsErrorMessage = false;
                        OnPropertyChanged(nameof(EstimatedNewBalance));
                        OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
                    }
                    else
                    {
                        IdentifiedCustomer = null;
                        StatusMessage = "Kişi bulunamadı. Lütfen kartı veya numarayı kontrol edin.";
                        IsErrorMessage = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure clears the previously identified customer, so a later submit stops
                // at its null check instead of using the earlier customer.
                IdentifiedCustomer = null;
                StatusMessage = "Arama hatası: " + ex.Message;
                IsErrorMessage = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Public, and also reached from LookupCustomerAsync on a single hit and from
        /// SelectCustomerCommand when the cashier picks from the list.
        /// </summary>
        public async Task SelectCustomerAsync(CustomerSearchResult candidate)
        {
            if (candidate == null) return;

            try
            {
                IsLoading = true;
                StatusMessage = "Kişi bilgileri alınıyor...";
                IsErrorMessage = false;
                // Clearing the list first hides the selection list while the details load.
                SearchResults.Clear();
                OnPropertyChanged(nameof(HasSearchResults));

                WalletInquiryModel? customer = null;
                if (_networkWatcher.IsOnline)
                {
                    // Fetch the exact balance for the selected account. A failure is swallowed so
                    // that the local record is still tried.
                    try { customer = await _apiService.InquiryAsync(candidate.Identifier, candidate.Id, candidate.SubjectType); } catch { customer = null; }
                }

                if (customer == null || !customer.Found)
                {
                    // Falls back to the local record by Id when offline, when the inquiry threw,
                    // or when it answered not found.
                    customer = await _studentRepo.FindStudentByIdAsync(candidate.Id);
                }

                if (customer != null && customer.Found)
                {
                    IdentifiedCustomer = customer;
                    StatusMessage = $"Seçildi: {customer.FullName} ({candidate.TypeLabel})";
                    IsErrorMessage = false;
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));
                }
                else
                {
                    IdentifiedCustomer = null;
                    StatusMessage = "Kişi bilgileri yüklenemedi.";
                    IsErrorMessage = true;
                }
            }
            catch (Exception ex)
            {
                IdentifiedCustomer = null;
                StatusMessage = "Hata: " + ex.Message;
                IsErrorMessage = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The mode at the moment of submitting decides which operation runs; the amount and
        /// customer are shared by both.
        /// </summary>
        private async Task ExecuteOperationAsync()
        {
            if (IsTopUpMode)
            {
                await ExecuteTopUpAsync();
            }
            else
            {
                await ExecuteDeductAsync();
            }
        }

        private async Task ExecuteTopUpAsync()
        {
            // Validation runs before the try block, so a failed check only shows the error and
            // never sets IsLoading.
            if (IdentifiedCustomer == null)
            {
                StatusMessage = "Lütfen önce kartı okutun veya öğrenci numarasını girin!";
                IsErrorMessage = true;
                return;
            }

            if (TopUpAmount <= 0)
            {
                StatusMessage = "Yüklenecek tutar 0'dan büyük olmalıdır!";
                IsErrorMessage = true;
                return;
            }

            try
            {
                IsLoading = true;
                StatusMessage = "Bakiye yükleme işleniyor...";
                IsErrorMessage = false;

                var request = new TopUpRequest
                {
                    CardUid = IdentifiedCustomer.CardUid,
                    SubjectId = IdentifiedCustomer.SubjectId,
                    SubjectType = IdentifiedCustomer.SubjectType,
                    Amount = TopUpAmount,
                    PaymentMethod = SelectedPaymentMethod,
                    Note = Note
                };

                TopUpResponse? response = null;
                // Starts as offline when the watcher says so, and becomes offline in the catch
                // below when the request could not connect or resolve the host. Both cases end in
                // the queue branch.
                bool offline = !_networkWatcher.IsOnline;
                if (!offline)
                {
                    try
                    {
                        response = await _apiService.TopUpAsync(request);
                    }
                    catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
                    {
                        // Only a request that never reached the server is treated like being
                        // offline and queued locally. Any other failure (a timeout, a lost or
                        // unreadable answer) may have been applied, so it goes to the catch below
                        // and nothing is queued.
                        offline = true;
                    }
                }

                if (response != null && response.Success)
                {
                    // The receipt is built from the server's response, before the shown balance is
                    // updated.
                    var receiptText = _printerService.GenerateTopUpReceipt(response, _settings);
                    ReceiptContent = receiptText;

                    if (_settings.AutoPrintReceipt)
                    {
                        _printerService.PrintReceipt(receiptText);
                    }

                    // The server's NewBalance replaces the shown balance, while the local cache is
                    // moved by the amount rather than set to the server's value.
                    IdentifiedCustomer.Balance = response.NewBalance;
                    OnPropertyChanged(nameof(IdentifiedCustomer));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));

                    // Positive amount: a top-up of 50 raises the cached record by 50.
                    await _studentRepo.AdjustBalanceLocallyAsync(IdentifiedCustomer.SubjectId, TopUpAmount, 0m);

                    StatusMessage = "✓ Başarılı! " + response.FormattedTopUpAmount + " yüklendi. Yeni bakiye: " + response.FormattedNewBalance;
                    IsErrorMessage = false;
                    IsReceiptModalOpen = _settings.ShowReceiptModal;
                }
                else if (!offline)
                {
                    // The server answered and refused it, so nothing is queued or changed.
                    StatusMessage = "Bakiye yüklenemedi: " + (response?.Message ?? "Sunucu işlemi reddetti.");
                    IsErrorMessage = true;
                }
                else
                {
                    // Each queued entry gets a fresh GUID string as its idempotency key. The
                    // receipt number is built from local time to the second, "TOP-" followed by 14
                    // digits.
                    string idempotencyKey = Guid.NewGuid().ToString();
                    string receiptNo = "TOP-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // Computed from the shown balance before it changes; a balance of 30 and an
                    // amount of 50 give 80.
                    decimal newBalance = IdentifiedCustomer.Balance + TopUpAmount;

                    var dto = new OutboxTopUpDto
                    {
                        IdempotencyKey = idempotencyKey,
                        ReceiptNo = receiptNo,
                        StudentId = IdentifiedCustomer.SubjectId.ToString(),
                        CardUid = IdentifiedCustomer.CardUid,
                        Amount = TopUpAmount,
                        PaymentMethod = SelectedPaymentMethod,
                        Note = string.IsNullOrWhiteSpace(Note) ? "Çevrimdışı Kasa Yüklemesi" : Note,
                        CreatedAtUtc = DateTime.UtcNow.ToString("O")
                    };

                    // The entry is queued first, then the pending count is refreshed, then the
                    // local balance is adjusted. If queuing throws, the outer catch reports the
                    // error and the later steps do not run.
                    await _outboxRepo.QueueTopUpAsync(dto);
                    await _syncEngine.RefreshPendingCountAsync();

                    await _studentRepo.AdjustBalanceLocallyAsync(IdentifiedCustomer.SubjectId, TopUpAmount, 0m);

                    // Built while IdentifiedCustomer.Balance still holds the old value, so
                    // PreviousBalance is the balance before the operation. Setting Balance first
                    // would make PreviousBalance equal NewBalance.
                    var offlineResponse = new TopUpResponse
                    {
                        Success = true,
                        Message = "Çevrimdışı bakiye yükleme başarıyla kaydedildi. İnternet bağlandığında sunucuya iletilecek.",
                        ReceiptNo = receiptNo,
                        PreviousBalance = IdentifiedCustomer.Balance,
                        TopUpAmount = TopUpAmount,
                        NewBalance = newBalance,
                        CustomerName = IdentifiedCustomer.FullName,
                        PaymentMethod = SelectedPaymentMethod,
                        Timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                    };

                    // The offline marker is appended after the generated receipt, so both the
                    // shown and printed copies carry it.
                    var receiptText = _printerService.GenerateTopUpReceipt(offlineResponse, _settings) + "\n[!] BU İŞLEM ÇEVRİMDİŞİ YAPILMIŞTIR\n";
                    ReceiptContent = receiptText;

                    if (_settings.AutoPrintReceipt)
                    {
                        _printerService.PrintReceipt(receiptText);
                    }

                    IdentifiedCustomer.Balance = newBalance;
                    OnPropertyChanged(nameof(IdentifiedCustomer));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));

                    StatusMessage = "✓ Çevrimdışı Kaydedildi! Yeni bakiye: " + offlineResponse.FormattedNewBalance + " (Kuyrukta)";
                    IsErrorMessage = false;
                    IsReceiptModalOpen = _settings.ShowReceiptModal;

                    // Started without await, so this method finishes, and IsLoading clears,
                    // without waiting for the sync to complete.
                    _syncEngine.SyncNowAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors from any step end here with their message shown, including HTTP failures
                // other than connection and name resolution errors. Steps that had already
                // completed stay as they are.
                StatusMessage = "Bakiye yüklenirken hata: " + ex.Message;
                IsErrorMessage = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecuteDeductAsync()
        {
            if (IdentifiedCustomer == null)
            {
                StatusMessage = "Lütfen önce kartı okutun veya öğrenci numarasını girin!";
                IsErrorMessage = true;
                return;
            }

            if (TopUpAmount <= 0)
            {
                StatusMessage = "Düşülecek tutar 0'dan büyük olmalıdır!";
                IsErrorMessage = true;
                return;
            }

            // An amount above the shown balance is refused, for example 60 against 50. An equal
            // amount is allowed, so the computed new balance below is never negative.
            if (TopUpAmount > IdentifiedCustomer.Balance)
            {
                StatusMessage = $"Yetersiz bakiye! Düşülecek tutar ({TopUpAmount:N2} ₺) mevcut bakiyeden ({IdentifiedCustomer.Balance:N2} ₺) büyük olamaz!";
                IsErrorMessage = true;
                return;
            }

            try
            {
                IsLoading = true;
                StatusMessage = "Bakiye düşürme işleniyor...";
                IsErrorMessage = false;

                // Unlike the top-up request, this one carries the selected reason in place of a
                // payment method.
                var request = new DeductRequest
                {
                    CardUid = IdentifiedCustomer.CardUid,
                    SubjectId = IdentifiedCustomer.SubjectId,
                    SubjectType = IdentifiedCustomer.SubjectType,
                    Amount = TopUpAmount,
                    Reason = SelectedDeductReason,
                    Note = Note
                };

                DeductResponse? response = null;
                // Uses the same offline rule as the top-up: either the watcher reports offline or
                // the request fails to connect.
                bool offline = !_networkWatcher.IsOnline;
                if (!offline)
                {
                    try
                    {
                        response = await _apiService.DeductAsync(request);
                    }
                    catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
                    {
                        // As in the top-up: only a request that never reached the server is queued.
                        offline = true;
                    }
                }

                if (response != null && response.Success)
                {
                    var receiptText = _printerService.GenerateDeductReceipt(response, _settings);
                    ReceiptContent = receiptText;

                    if (_settings.AutoPrintReceipt)
                    {
                        _printerService.PrintReceipt(receiptText);
                    }

                    IdentifiedCustomer.Balance = response.NewBalance;
                    OnPropertyChanged(nameof(IdentifiedCustomer));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));

                    // Negated amount: a deduction of 20 lowers the cached record by 20.
                    await _studentRepo.AdjustBalanceLocallyAsync(IdentifiedCustomer.SubjectId, -TopUpAmount, 0m);

                    StatusMessage = "✓ Başarılı! " + response.FormattedDeductAmount + " düşürüldü. Yeni bakiye: " + response.FormattedNewBalance;
                    IsErrorMessage = false;
                    IsReceiptModalOpen = _settings.ShowReceiptModal;
                }
                else if (!offline)
                {
                    StatusMessage = "Bakiye düşürülemedi: " + (response?.Message ?? "Sunucu işlemi reddetti.");
                    IsErrorMessage = true;
                }
                else
                {
                    // Uses the same key and time scheme as the top-up, with the "DUS-" prefix in
                    // place of "TOP-".
                    string idempotencyKey = Guid.NewGuid().ToString();
                    string receiptNo = "DUS-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // Never negative after the check above; a balance of 50 and an amount of 20
                    // give 30.
                    decimal newBalance = IdentifiedCustomer.Balance - TopUpAmount;

                    // Deductions reuse the top-up outbox format: Amount is negated, for example
                    // -20, and PaymentMethod carries the deduct reason. An empty note is replaced
                    // by a default that names the reason.
                    var dto = new OutboxTopUpDto
                    {
                        IdempotencyKey = idempotencyKey,
                        ReceiptNo = receiptNo,
                        StudentId = IdentifiedCustomer.SubjectId.ToString(),
                        CardUid = IdentifiedCustomer.CardUid,
                        Amount = -TopUpAmount,
                        PaymentMethod = SelectedDeductReason,
                        Note = string.IsNullOrWhiteSpace(Note) ? "Çevrimdışı Bakiye Düşürme (" + SelectedDeductReason + ")" : Note,
                        CreatedAtUtc = DateTime.UtcNow.ToString("O")
                    };

                    await _outboxRepo.QueueTopUpAsync(dto);
                    await _syncEngine.RefreshPendingCountAsync();

                    await _studentRepo.AdjustBalanceLocallyAsync(IdentifiedCustomer.SubjectId, -TopUpAmount, 0m);

                    // As in the top-up, this is built before Balance is overwritten, so
                    // PreviousBalance keeps the old value.
                    var offlineResponse = new DeductResponse
                    {
                        Success = true,
                        Message = "Çevrimdışı bakiye düşürme kaydedildi. İnternet bağlandığında sunucuya iletilecek.",
                        ReceiptNo = receiptNo,
                        PreviousBalance = IdentifiedCustomer.Balance,
                        DeductAmount = TopUpAmount,
                        NewBalance = newBalance,
                        CustomerName = IdentifiedCustomer.FullName,
                        Reason = SelectedDeductReason,
                        Timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                    };

                    var receiptText = _printerService.GenerateDeductReceipt(offlineResponse, _settings) + "\n[!] BU İŞLEM ÇEVRİMDİŞİ YAPILMIŞTIR\n";
                    ReceiptContent = receiptText;

                    if (_settings.AutoPrintReceipt)
                    {
                        _printerService.PrintReceipt(receiptText);
                    }

                    IdentifiedCustomer.Balance = newBalance;
                    OnPropertyChanged(nameof(IdentifiedCustomer));
                    OnPropertyChanged(nameof(EstimatedNewBalance));
                    OnPropertyChanged(nameof(FormattedEstimatedNewBalance));

                    StatusMessage = "✓ Çevrimdışı Kaydedildi! Kalan bakiye: " + offlineResponse.FormattedNewBalance + " (Kuyrukta)";
                    IsErrorMessage = false;
                    IsReceiptModalOpen = _settings.ShowReceiptModal;

                    // Started without await, as in the top-up path.
                    _syncEngine.SyncNowAsync();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Bakiye düşürülürken hata: " + ex.Message;
                IsErrorMessage = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns the form to its starting values, with the amount back to the 50 of the field
        /// initializer. It leaves the mode, payment method, deduct reason, search list and receipt
        /// as they are.
        /// </summary>
        public void ResetState()
        {
            CardInput = string.Empty;
            // With no customer, both submit paths stop at their null check until a new lookup or
            // scan.
            IdentifiedCustomer = null;
            TopUpAmount = 50m;
            Note = string.Empty;
            StatusMessage = string.Empty;
            IsErrorMessage = false;
        }
    }
}
