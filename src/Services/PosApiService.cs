/*
 * Sends POS calls as JSON over one HttpClient to the server URL followed by /api/pos/ and the
 * call's path. The tenant and terminal headers are added only when those settings are non-blank.
 * Public methods build the path and query string, then go through GetAsync or PostAsync, which
 * keep only the result. Calls whose callers need a failure object go through SendAsync directly,
 * which also returns the server's error message. UpdateSettings replaces the settings that every
 * later request reads. The classes that follow are the shapes server answers are deserialized
 * into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

/// <summary>
/// Client of the central server's /api/pos/ calls. Every request carries the tenant and terminal
/// headers that SyncEngine sends, read from the settings in force at the time of the call.
/// </summary>
public class PosApiService : IPosApiService
{
    /// <summary>
    /// Web defaults write camelCase property names, match names case-insensitively on read and
    /// accept numbers written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The 15-second timeout applies to every call. When it expires, the HttpClient call throws to
    /// the caller instead of returning null.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// This field is not readonly, so UpdateSettings can swap it. A changed server URL or tenant
    /// takes effect on the next request.
    /// </summary>
    private PosSettings _settings;

    public PosApiService(PosSettings settings)
    {
        _settings = settings;
    }

    public void UpdateSettings(PosSettings settings)
    {
        _settings = settings;
    }

    public Task<AppVersionInfo?> CheckVersionAsync(CancellationToken ct = default)
        => GetAsync<AppVersionInfo>("version", ct);

    public Task<BootstrapData?> GetProductsAsync(CancellationToken ct = default)
        => GetAsync<BootstrapData>("products", ct);

    public Task<WalletInquiryModel?> InquiryAsync(string query, Guid? subjectId = null, string? subjectType = null, CancellationToken ct = default)
    {
        // The query is escaped, so "12 34" becomes "inquiry?query=12%2034". The Guid is appended
        // in its default hyphenated form, which needs no escaping.
        var path = "inquiry?query=" + Uri.EscapeDataString(query);
        if (subjectId.HasValue) path += "&subjectId=" + subjectId.Value;
        if (!string.IsNullOrWhiteSpace(subjectType)) path += "&subjectType=" + Uri.EscapeDataString(subjectType);
        return GetAsync<WalletInquiryModel>(path, ct);
    }

    /// <summary>
    /// Never null: both view models call Any() on the result at once and then fall back to the
    /// offline cache, so a server that gives no usable answer yields an empty list.
    /// </summary>
    public async Task<List<CustomerSearchResult>?> SearchCustomersAsync(string query, CancellationToken ct = default)
    {
        try
        {
            // The `?? new()` covers a failed status or a null body. The catch covers network
            // errors, timeouts, cancellation and bad JSON, all of which also give an empty list.
            return await GetAsync<List<CustomerSearchResult>>("customers/search?query=" + Uri.EscapeDataString(query), ct) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public Task<SaleResponse?> ProcessSaleAsync(SaleRequest request, CancellationToken ct = default)
        => PostAsync<SaleResponse>("sale", request, ct);

    public Task<RefundSaleResponse?> RefundSaleAsync(RefundSaleRequest request, CancellationToken ct = default)
        => PostAsync<RefundSaleResponse>("sale/refund", request, ct);

    public Task<TopUpResponse?> TopUpAsync(TopUpRequest request, CancellationToken ct = default)
        => PostAsync<TopUpResponse>("topup", request, ct);

    public Task<DeductResponse?> DeductAsync(DeductRequest request, CancellationToken ct = default)
        => PostAsync<DeductResponse>("deduct", request, ct);

    public Task<List<SchoolInfoModel>?> GetSchoolsAsync(CancellationToken ct = default)
        => GetAsync<List<SchoolInfoModel>>("schools", ct);

    public Task<SchoolInfoModel?> GetSchoolInfoAsync(CancellationToken ct = default)
        => GetAsync<SchoolInfoModel>("school-info", ct);

    public async Task<PosLoginResult> LoginAsync(string userName, string password, CancellationToken ct = default)
    {
        // The anonymous object is serialized as {"userName":…,"password":…}. A non-success status
        // becomes a failed result carrying the server's message, while a network failure still
        // throws.
        var (result, message) = await SendAsync<PosLoginResult>(HttpMethod.Post, "login", new { userName, password }, ct);
        return result ?? new PosLoginResult { Success = false, Message = message };
    }

    public async Task<PosSessionRefreshResult> RefreshSessionAsync(string userName, string fullName, CancellationToken ct = default)
    {
        var (result, message) = await SendAsync<PosSessionRefreshResult>(HttpMethod.Post, "session/refresh", new { userName, fullName }, ct);
        return result ?? new PosSessionRefreshResult { Success = false, Message = message };
    }

    /// <summary>
    /// With defaults, page 2 gives "reports?page=2&amp;pageSize=20". Dates are written in
    /// round-trip ISO 8601 form and escaped because they contain colons.
    /// </summary>
    public Task<PosReportResponseModel?> GetReportsAsync(int page = 1, int pageSize = 20, string? type = null, string? query = null, DateTime? from = null, DateTime? to = null, CancellationToken ct = default)
    {
        var path = $"reports?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrWhiteSpace(type)) path += "&type=" + Uri.EscapeDataString(type);
        if (!string.IsNullOrWhiteSpace(query)) path += "&query=" + Uri.EscapeDataString(query);
        if (from.HasValue) path += "&from=" + Uri.EscapeDataString(from.Value.ToString("O"));
        if (to.HasValue) path += "&to=" + Uri.EscapeDataString(to.Value.ToString("O"));
        return GetAsync<PosReportResponseModel>(path, ct);
    }

    /// <summary>
    /// Cancel and delete both use POST with the identifying fields in the body. A rejection is
    /// turned into a failed result with the server's message.
    /// </summary>
    public async Task<PosReportActionResult> CancelReportItemAsync(Guid id, string type, Guid? saleId, bool isStaff, string cashierUserName, CancellationToken ct = default)
    {
        var (result, message) = await SendAsync<PosReportActionResult>(HttpMethod.Post, "reports/cancel", new { id, type, saleId, isStaff, cashierUserName }, ct);
        return result ?? new PosReportActionResult { Success = false, Message = message };
    }

    public async Task<PosReportActionResult> DeleteReportItemAsync(Guid id, string type, Guid? saleId, bool isStaff, CancellationToken ct = default)
    {
        var (result, message) = await SendAsync<PosReportActionResult>(HttpMethod.Post, "reports/delete", new { id, type, saleId, isStaff }, ct);
        return result ?? new PosReportActionResult { Success = false, Message = message };
    }

    /// <summary>
    /// The server's message is discarded here, so a non-success status simply yields null.
    /// </summary>
    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
        => (await SendAsync<T>(HttpMethod.Get, path, null, ct)).Result;

    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct)
        => (await SendAsync<T>(HttpMethod.Post, path, body, ct)).Result;

    /// <summary>
    /// A non-success answer gives no result and the server's message; a network failure throws.
    /// </summary>
    private async Task<(T? Result, string Message)> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Trimming the trailing slash keeps a ServerUrl that ends in "/" from producing a double
        // slash before "api".
        var baseUrl = _settings.ServerUrl.TrimEnd('/');
        using var request = new HttpRequestMessage(method, $"{baseUrl}/api/pos/{path}");
        if (body != null)
        {
            // Only calls that pass a body get content, so GET requests are sent without one.
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }
        if (!string.IsNullOrWhiteSpace(_settings.SchoolSubdomain))
        {
            request.Headers.Add("X-Tenant-Subdomain", _settings.SchoolSubdomain);
        }
        if (!string.IsNullOrWhiteSpace(_settings.TerminalName))
        {
            request.Headers.Add("X-Pos-Terminal", _settings.TerminalName);
        }

        using var response = await _httpClient.SendAsync(request, ct);
        // The body is read before the status check so the error text is available for ReadMessage.
        var json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            return (default, ReadMessage(json));
        }
        // A success status with an empty or non-JSON body makes Deserialize throw a JsonException
        // to the caller.
        return (JsonSerializer.Deserialize<T>(json, JsonOptions), string.Empty);
    }

    /// <summary>
    /// The message field of a JSON error body, else the body as it came.
    /// </summary>
    private static string ReadMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // For example, {"message":"Not found"} yields "Not found". A plain-text body, or a
            // JSON message whose value is null, is returned unchanged.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var message))
            {
                return message.GetString() ?? json;
            }
        }
        catch (JsonException)
        {
        }
        return json;
    }
}

/// <summary>
/// This is the payload of the products call. SchoolName keeps its default text when the server
/// omits it.
/// </summary>
public class BootstrapData
{
    public string SchoolName { get; set; } = "CepteKampüs Okul";
    public string SchoolSubdomain { get; set; } = string.Empty;
    public DateTime SyncedAtUtc { get; set; }
    public List<CategoryModel> Categories { get; set; } = new();
    public List<ProductModel> Products { get; set; } = new();
}

public class SchoolInfoModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
}

/// <summary>
/// Login and session refresh have the same shape. CanRefund is true unless the server sends false,
/// while the other permissions are false unless sent.
/// </summary>
public class PosLoginResult
{
    public bool Success { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? SchoolName { get; set; }
    public string? SchoolSubdomain { get; set; }
    public bool CanRefund { get; set; } = true;
    public bool CanDelete { get; set; }
    public bool CanViewReports { get; set; }
    public string? Message { get; set; }
}

public class PosSessionRefreshResult
{
    public bool Success { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? SchoolName { get; set; }
    public string? SchoolSubdomain { get; set; }
    public bool CanRefund { get; set; } = true;
    public bool CanDelete { get; set; }
    public bool CanViewReports { get; set; }
    public string? Message { get; set; }
}

public class PosReportItemDetailModel
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}

public class PosReportItemModel
{
    public Guid Id { get; set; }
    public Guid? SaleId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerType { get; set; } = string.Empty;
    public string SchoolNumber { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? CashierName { get; set; }
    public string? CashierUserName { get; set; }
    public string? CashierRoleTitle { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string CreatedAtLocalStr { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? Note { get; set; }
    public bool IsStaff { get; set; }
    public List<PosReportItemDetailModel> Items { get; set; } = new();

    /// <summary>
    /// Both properties treat a null Items list as empty.
    /// </summary>
    public bool HasItems => Items != null && Items.Count > 0;
    /// <summary>
    /// Items Tea ×2 and Cake ×1 give "Tea x2, Cake x1"; with no items the summary is "-".
    /// </summary>
    public string ItemsSummary => HasItems ? string.Join(", ", Items.Select(i => $"{i.ProductName} x{i.Quantity}")) : "-";
}
