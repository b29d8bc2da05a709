/*
 * Keeps a local POS store and a server in step. Each round first pushes pending sales, top-ups and
 * refunds from the outbox, then pulls a delta of categories, products and students into the local
 * repositories. A round is started by a 30-second dispatcher timer, by connectivity returning
 * while the timer runs, by Start, or by a direct SyncNowAsync call, and IsSyncing stops a second
 * round from starting while one runs. Changes to the syncing flag and the pending outbox count are
 * raised as events only when a value actually changes. Separate events tell listeners when catalog
 * or student data was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Synchronization;

/// <summary>
/// Callers see progress only through the four events and the two read-only properties, whose
/// setters are private to this class.
/// </summary>
public class SyncEngine : ISyncEngine
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    private readonly ILocalProductRepository _productRepo;
    private readonly ILocalStudentRepository _studentRepo;
    private readonly IOutboxRepository _outboxRepo;
    private readonly ISyncMetadataRepository _syncMetadataRepo;
    private readonly INetworkWatcher _networkWatcher;
    private readonly PosSettings _settings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Besides driving periodic rounds, its IsEnabled flag is what the connectivity handler uses to
    /// tell whether the engine is started.
    /// </summary>
    private readonly DispatcherTimer _syncTimer;
    
    private bool _isSyncing;
    private int _pendingCount;
    
    public event Action<bool>? SyncStateChanged;
    public event Action<int>? PendingCountChanged;
    public event Action? CatalogUpdated;
    public event Action? StudentsUpdated;
    
    /// <summary>
    /// The setter raises SyncStateChanged only on a real transition, so setting true twice in a row
    /// fires the event once.
    /// </summary>
    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if (_isSyncing != value)
            {
                _isSyncing = value;
                SyncStateChanged?.Invoke(_isSyncing);
            }
        }
    }
    
    /// <summary>
    /// Raises PendingCountChanged only when the stored count differs, so refreshing 7 after 7 fires
    /// nothing.
    /// </summary>
    public int PendingCount
    {
        get => _pendingCount;
        private set
        {
            if (_pendingCount != value)
            {
                _pendingCount = value;
                PendingCountChanged?.Invoke(_pendingCount);
            }
        }
    }
    
    public SyncEngine(
        ILocalProductRepository productRepo,
        ILocalStudentRepository studentRepo,
        IOutboxRepository outboxRepo,
        ISyncMetadataRepository syncMetadataRepo,
        INetworkWatcher networkWatcher,
        PosSettings settings)
    {
        _productRepo = productRepo;
        _studentRepo = studentRepo;
        _outboxRepo = outboxRepo;
        _syncMetadataRepo = syncMetadataRepo;
        _networkWatcher = networkWatcher;
        _settings = settings;
        
        // This 15-second timeout applies to every request; a timeout throws, which SyncNowAsync
        // catches and reports as a false result.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        
        _syncTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Skipped when offline or while a round is running, so a round slower than 30 seconds does
        // not get a second one started on the next tick.
        _syncTimer.Tick += async (_, _) =>
        {
            if (_networkWatcher.IsOnline && !IsSyncing)
            {
                await SyncNowAsync();
            }
        };
        
        // Like the timer, this starts a round only between Start and Stop.
        _networkWatcher.ConnectivityChanged += async (isOnline) =>
        {
            if (isOnline && !IsSyncing && _syncTimer.IsEnabled)
            {
                await SyncNowAsync();
            }
        };
    }
    
    /// <summary>
    /// Neither background call is awaited, so Start returns at once; the timer is started first so
    /// connectivity changes begin triggering rounds right away.
    /// </summary>
    public void Start()
    {
        _syncTimer.Start();
        _ = RefreshPendingCountAsync();
        
        if (_networkWatcher.IsOnline)
        {
            // Runs a first round immediately instead of waiting up to 30 seconds for the first
            // tick.
            _ = Task.Run(async () => await SyncNowAsync());
        }
    }
    
    /// <summary>
    /// Only halts the timer; a round already in progress finishes, and SyncNowAsync can still be
    /// called directly afterwards.
    /// </summary>
    public void Stop()
    {
        _syncTimer.Stop();
    }
    
    /// <summary>
    /// Stores the count through the property so listeners are notified only when it changed, then
    /// returns the stored value.
    /// </summary>
    public async Task<int> RefreshPendingCountAsync()
    {
        PendingCount = await _outboxRepo.GetPendingCountAsync();
        return PendingCount;
    }
    
    /// <summary>
    /// Returns false when a round is already running or when the push or pull throws. True only
    /// means nothing threw: the push marks just the items the server acknowledged, and the pull
    /// silently returns on a non-success status.
    /// </summary>
    public async Task<bool> SyncNowAsync()
    {
        // A concurrent caller gets false immediately rather than waiting for the running round.
        if (IsSyncing) return false;
        
        try
        {
            IsSyncing = true;
            
            // Push runs before pull; if the push throws, the pull is skipped for this round.
            await PushOutboxAsync();
            await PullDeltaAsync();
            
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // This runs on failure too, so PendingCount includes rows marked synced before an
            // exception. IsSyncing is cleared last, so SyncStateChanged(false) fires after the
            // count update. A failed count query keeps the last count, so IsSyncing is still
            // cleared and nothing escapes to the callers.
            try { await RefreshPendingCountAsync(); } catch { }
            IsSyncing = false;
        }
    }
    
    /// <summary>
    /// Each header is added only when its setting is non-blank, so a whitespace-only subdomain or
    /// terminal name sends no header at all.
    /// </summary>
    private void ApplyHeaders(HttpRequestMessage msg)
    {
        if (!string.IsNullOrWhiteSpace(_settings.SchoolSubdomain))
        {
            msg.Headers.Add("X-Tenant-Subdomain", _settings.SchoolSubdomain);
        }
        if (!string.IsNullOrWhiteSpace(_settings.TerminalName))
        {
            msg.Headers.Add("X-Pos-Terminal", _settings.TerminalName);
        }
    }
    
    /// <summary>
    /// Takes at most 50 of each kind per round; anything not acknowledged stays pending, so a
    /// backlog of 120 sales needs at least three rounds. Sales and top-ups share one batched POST,
    /// while refunds are sent one request each.
    /// </summary>
    private async Task PushOutboxAsync()
    {
        var pendingSales = await _outboxRepo.GetPendingSalesAsync(50);
        var pendingTopUps = await _outboxRepo.GetPendingTopUpsAsync(50);
        var pendingRefunds = await _outboxRepo.GetPendingRefundsAsync(50);
        
        // With nothing pending, no HTTP request is made.
        if (!pendingSales.Any() && !pendingTopUps.Any() && !pendingRefunds.Any())
        {
            return;
        }
        
        var baseUrl = _settings.ServerUrl.TrimEnd('/');
        
        // Sync pending sales and top-ups
        if (pendingSales.Any() || pendingTopUps.Any())
        {
            // Guid.Parse and DateTime.Parse throw on malformed stored values, which aborts the
            // whole push and leaves every row pending. A blank sale StudentId becomes null, but a
            // top-up StudentId is always parsed and must be present.
            var url = $"{baseUrl}/api/pos/sync/push";
            var payload = new
            {
                terminalName = _settings.TerminalName,
                sales = pendingSales.Select(s => new
                {
                    idempotencyKey = Guid.Parse(s.IdempotencyKey),
                    receiptNo = s.ReceiptNo,
                    studentId = string.IsNullOrWhiteSpace(s.StudentId) ? (Guid?)null : Guid.Parse(s.StudentId),
                    cardUid = s.CardUid,
                    paymentType = s.PaymentType,
                    totalAmount = s.TotalAmount,
                    cashGiven = s.CashGiven,
                    changeAmount = s.ChangeAmount,
                    soldAtUtc = DateTime.Parse(s.SoldAtUtc),
                    items = s.Items.Select(i => new
                    {
                        productId = Guid.Parse(i.ProductId),
                        productName = i.ProductName,
                        unitPrice = i.UnitPrice,
                        quantity = i.Quantity,
                        lineTotal = i.LineTotal
                    }).ToList()
                }).ToList(),
                topUps = pendingTopUps.Select(t => new
                {
                    idempotencyKey = Guid.Parse(t.IdempotencyKey),
                    receiptNo = t.ReceiptNo,
                    studentId = Guid.Parse(t.StudentId),
                    cardUid = t.CardUid,
                    amount = t.Amount,
                    paymentMethod = t.PaymentMethod,
                    note = t.Note,
                    createdAtUtc = DateTime.Parse(t.CreatedAtUtc)
                }).ToList()
            };
            
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = System.Net.Http.Json.JsonContent.Create(payload);
            ApplyHeaders(request);
            
            // A non-success status leaves every sale and top-up pending and records nothing. A
            // network exception propagates to SyncNowAsync, so refunds are not attempted in that
            // round.
            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                
                // Only entries reported as Success or AlreadyProcessed are marked synced, so an
                // item the server already holds is also cleared locally. Any other status leaves
                // the row pending for the next round, and an entry lacking idempotencyKey or
                // status makes GetProperty throw.
                if (root.TryGetProperty("processedSales", out var processed))
                {
                    var succeededKeys = new List<string>();
                    foreach (var item in processed.EnumerateArray())
                    {
                        var key = item.GetProperty("idempotencyKey").GetString();
                        var status = item.GetProperty("status").GetString();
                        if (status == "Success" || status == "AlreadyProcessed")
                        {
                            if (key != null) succeededKeys.Add(key);
                        }
                    }
                    if (succeededKeys.Any())
                    {
                        await _outboxRepo.MarkSalesSyncedAsync(succeededKeys);
                    }
                }
                
                // Top-ups follow the same acceptance rule as sales but are marked through their
                // own repository call.
                if (root.TryGetProperty("processedTopUps", out var processedTopUps))
                {
                    var succeededKeys = new List<string>();
                    foreach (var item in processedTopUps.EnumerateArray())
                    {
                        var key = item.GetProperty("idempotencyKey").GetString();
                        var status = item.GetProperty("status").GetString();
                        if (status == "Success" || status == "AlreadyProcessed")
                        {
                            if (key != null) succeededKeys.Add(key);
                        }
                    }
                    if (succeededKeys.Any())
                    {
                        await _outboxRepo.MarkTopUpsSyncedAsync(succeededKeys);
                    }
                }
            }
        }
        
        // Sync pending refunds
        if (pendingRefunds.Any())
        {
            // Each refund has its own try/catch, so one failing refund does not stop the rest, and
            // no exception from this loop reaches SyncNowAsync.
            var url = $"{baseUrl}/api/pos/sale/refund";
            
            foreach (var r in pendingRefunds)
            {
                try
                {
                    var payload = new
                    {
                        saleId = r.SaleId,
                        cashierUserName = r.CashierUserName,
                        reason = r.Reason
                    };
                    
                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = System.Net.Http.Json.JsonContent.Create(payload);
                    ApplyHeaders(request);
                    
                    var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        // Only the refund just sent is marked, so earlier successes in the loop
                        // stay recorded even if a later one fails.
                        await _outboxRepo.MarkRefundsSyncedAsync(new[] { r.IdempotencyKey });
                    }
                    else
                    {
                        var errContent = await response.Content.ReadAsStringAsync();
                        // A non-success response whose body contains either of these two fixed
                        // phrases is marked synced just like a success. Any other error body is
                        // stored against that refund's key.
                        if (errContent.Contains("zaten geri alınmış") || errContent.Contains("daha önce"))
                        {
                            await _outboxRepo.MarkRefundsSyncedAsync(new[] { r.IdempotencyKey });
                        }
                        else
                        {
                            await _outboxRepo.RecordRefundFailureAsync(r.IdempotencyKey, errContent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Transport or serialization errors are recorded with the exception message,
                    // and the loop moves on to the next refund.
                    await _outboxRepo.RecordRefundFailureAsync(r.IdempotencyKey, ex.Message);
                }
            }
        }
    }
    
    /// <summary>
    /// Sends the stored cursor when one exists and omits the query otherwise. A non-success status
    /// returns before the cursor is touched, so the next round asks for the same window again. On
    /// success the cursor moves to the server's reported time rather than the local clock.
    /// </summary>
    private async Task PullDeltaAsync()
    {
        var lastSyncStr = await _syncMetadataRepo.GetLastSyncUtcAsync("DeltaSync");
        var baseUrl = _settings.ServerUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/pos/sync/pull";
        
        if (!string.IsNullOrWhiteSpace(lastSyncStr))
        {
            // Round-trip timestamps contain ':' and may contain '+', which must be escaped in a
            // query string.
            url += $"?lastSyncUtc={Uri.EscapeDataString(lastSyncStr)}";
        }
        
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        ApplyHeaders(request);
        
        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return;
        }
        
        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        
        // serverTimeUtc must be present, since GetProperty throws if it is missing. Only a JSON
        // null falls back to the local UTC clock in round-trip "O" format.
        var serverTimeUtc = root.GetProperty("serverTimeUtc").GetString() ?? DateTime.UtcNow.ToString("O");
        bool catalogChanged = false;
        
        // 1. Update categories
        if (root.TryGetProperty("categories", out var categoriesArray))
        {
            // A missing id or name throws here and aborts the pull, leaving the cursor unchanged
            // so the same delta is fetched again next round.
            var categories = categoriesArray.EnumerateArray().Select(c => new CategoryModel
            {
                Id = c.GetProperty("id").GetGuid(),
                Name = c.GetProperty("name").GetString() ?? ""
            }).ToList();
            
            // An empty array writes nothing and does not count as a catalog change.
            if (categories.Any())
            {
                await _productRepo.UpsertCategoriesAsync(categories);
                catalogChanged = true;
            }
        }
        
        // 2. Update products
        if (root.TryGetProperty("products", out var productsArray))
        {
            var products = productsArray.EnumerateArray().Select(p =>
            {
                string? imgUrl = p.TryGetProperty("imageUrl", out var u) ? u.GetString() : null;
                // Relative image paths are made absolute against the server. For example
                // "/img/a.png" becomes baseUrl + "/img/a.png", while any value starting with
                // "http", including "https", is kept as is.
                if (!string.IsNullOrWhiteSpace(imgUrl) && !imgUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    imgUrl = baseUrl + "/" + imgUrl.TrimStart('/');
                }
                
                // Optional fields default to stock 0, threshold 5 and stock tracking on. A
                // required field that is missing throws after categories may already have been
                // upserted; the cursor then stays put, so the next pull sends them again.
                return new ProductModel
                {
                    Id = p.GetProperty("id").GetGuid(),
                    CategoryId = p.GetProperty("categoryId").GetGuid(),
                    CategoryName = p.GetProperty("categoryName").GetString() ?? "Genel",
                    Name = p.GetProperty("name").GetString() ?? "",
                    Price = p.GetProperty("price").GetDecimal(),
                    Barcode = p.TryGetProperty("barcode", out var b) ? b.GetString() : null,
                    StockCode = p.TryGetProperty("stockCode", out var s) ? s.GetString() : null,
                    ImageUrl = imgUrl,
                    StockQuantity = p.TryGetProperty("stockQuantity", out var sq) ? sq.GetInt32() : 0,
                    CriticalStockThreshold = p.TryGetProperty("criticalStockThreshold", out var cst) ? cst.GetInt32() : 5,
                    TrackStock = p.TryGetProperty("trackStock", out var ts) ? ts.GetBoolean() : true
                };
            }).ToList();
            
            if (products.Any())
            {
                await _productRepo.UpsertProductsAsync(products);
                catalogChanged = true;
            }
        }
        
        // 3. Update students & blocked products
        if (root.TryGetProperty("students", out var studentsArray))
        {
            var studentDtos = new List<LocalStudentDto>();
            // Only students whose JSON has a blockedProducts property get an entry, so an empty
            // array produces an empty list while an absent property produces no key.
            var blockedProductsMap = new Dictionary<Guid, List<BlockedProductInfo>>();
            
            foreach (var s in studentsArray.EnumerateArray())
            {
                var id = s.GetProperty("id").GetGuid();
                // DailySpendingLimit becomes null both when the property is absent and when it is
                // an explicit JSON null.
                var studentDto = new LocalStudentDto
                {
                    Id = id,
                    SubjectType = s.TryGetProperty("subjectType", out var stp) ? stp.GetString() ?? "Student" : "Student",
                    TypeLabel = s.TryGetProperty("typeLabel", out var tl) ? tl.GetString() ?? "Öğrenci" : "Öğrenci",
                    SchoolNumber = s.GetProperty("schoolNumber").GetInt32(),
                    NfcCardUid = s.TryGetProperty("nfcCardUid", out var n) ? n.GetString() : null,
                    FullName = s.GetProperty("fullName").GetString() ?? "",
                    ClassName = s.TryGetProperty("className", out var c) ? c.GetString() : null,
                    CachedBalance = s.GetProperty("cachedBalance").GetDecimal(),
                    DailySpendingLimit = s.TryGetProperty("dailySpendingLimit", out var d) && d.ValueKind != JsonValueKind.Null ? d.GetDecimal() : null
                };
                studentDtos.Add(studentDto);
                
                // Blocked products mapping
                if (s.TryGetProperty("blockedProducts", out var bpArray))
                {
                    var restrictions = bpArray.EnumerateArray().Select(r => new BlockedProductInfo
                    {
                        ProductId = r.GetProperty("productId").GetGuid(),
                        ProductName = r.GetProperty("productName").GetString() ?? ""
                    }).ToList();
                    // If the same student id appears twice in one response, the later restrictions
                    // replace the earlier ones, while both DTOs stay in the list.
                    blockedProductsMap[id] = restrictions;
                }
            }
            
            if (studentDtos.Any())
            {
                await _studentRepo.UpsertStudentsAsync(studentDtos, blockedProductsMap);
                // StudentsUpdated fires right after the upsert, before the cursor is saved,
                // whereas CatalogUpdated waits until the end of the pull.
                StudentsUpdated?.Invoke();
            }
        }
        
        // 4. Update sync metadata
        await _syncMetadataRepo.SetLastSyncUtcAsync("DeltaSync", serverTimeUtc);
        
        // Raised once per pull, after the cursor is stored, even when both categories and products
        // changed.
        if (catalogChanged)
        {
            CatalogUpdated?.Invoke();
        }
    }
}
