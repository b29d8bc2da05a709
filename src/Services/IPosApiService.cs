/*
 * Contract for the POS server API: version check, catalog bootstrap, wallet inquiry and customer
 * search, sales, refunds, top-ups and deductions, school info, login and session refresh, and
 * report listing, cancelling and deleting. Every async call accepts an optional CancellationToken.
 * Most return a nullable result, while login, session refresh and the two report actions return
 * result objects.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface IPosApiService
{
    Task<AppVersionInfo?> CheckVersionAsync(CancellationToken ct = default);
    
    Task<BootstrapData?> GetProductsAsync(CancellationToken ct = default);
    
    Task<WalletInquiryModel?> InquiryAsync(string query, Guid? subjectId = null, string? subjectType = null, CancellationToken ct = default);
    
    Task<List<CustomerSearchResult>?> SearchCustomersAsync(string query, CancellationToken ct = default);

    Task<SaleResponse?> ProcessSaleAsync(SaleRequest request, CancellationToken ct = default);
    
    Task<RefundSaleResponse?> RefundSaleAsync(RefundSaleRequest request, CancellationToken ct = default);
    
    Task<TopUpResponse?> TopUpAsync(TopUpRequest request, CancellationToken ct = default);
    
    Task<DeductResponse?> DeductAsync(DeductRequest request, CancellationToken ct = default);
    
    Task<List<SchoolInfoModel>?> GetSchoolsAsync(CancellationToken ct = default);
    
    Task<SchoolInfoModel?> GetSchoolInfoAsync(CancellationToken ct = default);
    
    Task<PosLoginResult> LoginAsync(string userName, string password, CancellationToken ct = default);

    Task<PosSessionRefreshResult> RefreshSessionAsync(string userName, string fullName, CancellationToken ct = default);
    
    /// <summary>
    /// Paging defaults to page 1 with 20 items, and type, query and date range are optional
    /// filters.
    /// </summary>
    Task<PosReportResponseModel?> GetReportsAsync(int page = 1, int pageSize = 20, string? type = null, string? query = null, DateTime? from = null, DateTime? to = null, CancellationToken ct = default);
    
    Task<PosReportActionResult> CancelReportItemAsync(Guid id, string type, Guid? saleId, bool isStaff, string cashierUserName, CancellationToken ct = default);
    
    Task<PosReportActionResult> DeleteReportItemAsync(Guid id, string type, Guid? saleId, bool isStaff, CancellationToken ct = default);

    /// <summary>
    /// Synchronous, unlike every other member, and takes the current settings.
    /// </summary>
    void UpdateSettings(PosSettings settings);
}
