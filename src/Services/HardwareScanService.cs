using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Text;
using System.Threading.Tasks;
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Synchronization;
using System.Media;

namespace MitaRix.DesktopPos.Services
{
    /// <summary>
    /// Turns keyboard-wedge scanner keystrokes and contactless card UIDs into product, customer or
    /// unrecognized-code events.
    /// </summary>
    public class HardwareScanService : IHardwareScanService
    {
        private readonly StringBuilder _buffer = new();
        private DateTime _lastCharTime = DateTime.MinValue;
        
        private readonly ILocalProductRepository _productRepo;
        private readonly ILocalStudentRepository _studentRepo;
        private readonly IPosApiService _apiService;
        private readonly INetworkWatcher _networkWatcher;
        private readonly IPcscReaderService _pcscReader;
        
        // Scanner devices usually have < 70ms delay between key presses.
        // We use up to 70ms to identify active keyboard wedge scanning sequences without false trigger from fast humans.
        private const int MaxHardwareInterKeyDelayMs = 70;
        private bool _disposed;

        public event Action<ProductModel>? ProductScanned;
        public event Action<WalletInquiryModel>? CustomerScanned;
        public event Action<string>? UnrecognizedCodeScanned;

        public HardwareScanService(
            ILocalProductRepository productRepo,
            ILocalStudentRepository studentRepo,
            IPosApiService apiService,
            INetworkWatcher networkWatcher)
        {
            _productRepo = productRepo;
            _studentRepo = studentRepo;
            _apiService = apiService;
            _networkWatcher = networkWatcher;
            _pcscReader = new PcscReaderService();
            // Card UIDs go through the same lookup as typed barcodes. This handler runs on the
            // reader's polling thread, so every event this class raises can arrive off the UI
            // thread.
            _pcscReader.CardDetected += async (uid) => await ProcessRawCodeAsync(uid);
        }

        public void Start()
        {
            try
            {
                _pcscReader.Start();
            }
            catch
            {
                // Ignore failures on PCSC set-up to not block core POS workflow
            }
        }

        public void Stop()
        {
            try
            {
                _pcscReader.Stop();
            }
            catch
            {
            }
        }

        public void HandlePreviewTextInput(TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text)) return;

            var currentTime = DateTime.UtcNow;
            // The first keystroke is measured against DateTime.MinValue, so the gap is huge and
            // the buffer starts empty.
            var elapsedSinceLastChar = (currentTime - _lastCharTime).TotalMilliseconds;
            _lastCharTime = currentTime;

            // If the time gap between keystrokes is larger than human blocking range,
            // it's a human keyboard input (or completely abandoned).
            if (elapsedSinceLastChar > MaxHardwareInterKeyDelayMs)
            {
                // A slow key starts a new buffer rather than being dropped. A scan that follows
                // manual typing after a pause therefore begins clean.
                _buffer.Clear();
            }

            // Append printable characters to buffer
            foreach (char c in e.Text)
            {
                // Only printable ASCII (32 to 126) is kept, so accented letters typed or sent by
                // the scanner never reach the scanned code.
                if (c >= 32 && c <= 126)
                {
                    _buffer.Append(c);
                }
            }

            // Note: We DO NOT set e.Handled = true here so that the character 
            // is safely entered into any focused TextBox by default dispatcher rules.
            // This ensures human typing in search fields is NEVER interrupted or suppressed.
        }

        public void HandlePreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var currentTime = DateTime.UtcNow;
                var elapsedSinceLastChar = (currentTime - _lastCharTime).TotalMilliseconds;

                // If it was a fast sequence of characters followed by Enter, it's definitely a barcode scan!
                if (_buffer.Length >= 2 && elapsedSinceLastChar <= MaxHardwareInterKeyDelayMs * 3)
                {
                    var scannedCode = _buffer.ToString().Trim();
                    _buffer.Clear();
                    
                    // Suppress Enter key execution so scanners DO NOT submit POS payment or confirm dialog boxes!
                    e.Handled = true;

                    // Run async lookup flow safely in background thread
                    _ = Task.Run(async () => await ProcessRawCodeAsync(scannedCode));
                }
                else
                {
                    // A normal Enter also discards the buffer, so the next scan cannot inherit
                    // stale characters.
                    _buffer.Clear();
                }
            }
        }

        /// <summary>
        /// Matching order is local product barcode first, then the online account inquiry, then the
        /// local student cache. The first match raises one event and returns.
        /// </summary>
        public async Task ProcessRawCodeAsync(string rawCode)
        {
            if (string.IsNullOrWhiteSpace(rawCode)) return;

            var cleanCode = rawCode.Trim();

            try
            {
                // 1. Check if it's a Barcode (Product Lookup)
                var product = await _productRepo.GetProductByBarcodeAsync(cleanCode);
                if (product != null)
                {
                    try { SystemSounds.Beep.Play(); } catch { }
                    ProductScanned?.Invoke(product);
                    return;
                }

                // 2. Check if it's an NFC Card (Student Account Lookup)
                // Try Cloud API Inquiry First
                if (_networkWatcher.IsOnline)
                {
                    try
                    {
                        var remoteAccount = await _apiService.InquiryAsync(cleanCode);
                        if (remoteAccount != null && remoteAccount.Found)
                        {
                            // If caching or re-reading fails, the remote result is still reported
                            // as it came from the server.
                            var accountToNotify = remoteAccount;

                            try
                            {
                                // The card UID falls back to the scanned code when the server
                                // sends none, so the same card can be found offline later. A null
                                // SubjectType is stored as "Student".
                                var localDto = new LocalStudentDto
                                {
                                    Id = remoteAccount.SubjectId,
                                    SubjectType = remoteAccount.SubjectType ?? "Student",
                                    TypeLabel = remoteAccount.SubjectType == "Staff" ? "Personel" : "Öğrenci",
                                    FullName = remoteAccount.FullName,
                                    SchoolNumber = remoteAccount.SchoolNumber,
                                    ClassName = remoteAccount.ClassName,
                                    NfcCardUid = string.IsNullOrWhiteSpace(remoteAccount.CardUid) ? cleanCode : remoteAccount.CardUid,
                                    CachedBalance = remoteAccount.Balance,
                                    DailySpendingLimit = remoteAccount.DailyLimit,
                                    UpdatedAtUtc = DateTime.UtcNow.ToString("O")
                                };

                                // The blocked-product list is keyed by this account only. A null
                                // list is stored as empty rather than skipped.
                                var blockedProductsMap = new Dictionary<Guid, List<BlockedProductInfo>>
                                {
                                    [remoteAccount.SubjectId] = remoteAccount.BlockedProducts ?? new List<BlockedProductInfo>()
                                };

                                await _studentRepo.UpsertStudentsAsync(new[] { localDto }, blockedProductsMap);

                                // The account is re-read from the local store so that listeners
                                // get the same shape as an offline lookup.
                                var refreshed = await _studentRepo.FindStudentByIdAsync(remoteAccount.SubjectId);
                                if (refreshed != null)
                                {
                                    accountToNotify = refreshed;
                                }
                            }
                            catch
                            {
                                // Upsert isn't blocking
                            }

                            try { SystemSounds.Asterisk.Play(); } catch { }
                            CustomerScanned?.Invoke(accountToNotify);
                            return;
                        }
                    }
                    catch
                    {
                        // Resilient fallback - offline lookup will be attempted below.
                    }
                }

                // Fallback to Offline Local Cache Lookup
                var localStudent = await _studentRepo.FindStudentAsync(cleanCode);
                if (localStudent != null && localStudent.Found)
                {
                    try { SystemSounds.Asterisk.Play(); } catch { }
                    CustomerScanned?.Invoke(localStudent);
                    return;
                }

                // 3. Unrecognized Code
                try { SystemSounds.Hand.Play(); } catch { }
                UnrecognizedCodeScanned?.Invoke(cleanCode);
            }
            catch (Exception ex)
            {
                // The error message is appended to the code text, so listeners cannot use this
                // string as a plain lookup key.
                UnrecognizedCodeScanned?.Invoke($"{cleanCode} (Hata: {ex.Message})");
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _pcscReader.Dispose();
        }
    }
}
