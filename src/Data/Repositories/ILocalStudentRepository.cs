/*
 * Contract for locally cached student accounts: lookup by card UID or school number or by id,
 * local search, blocked products and balance adjustment.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Data.Repositories;

public interface ILocalStudentRepository
{
    Task<WalletInquiryModel?> FindStudentAsync(string cardUidOrSchoolNo);
    
    Task<WalletInquiryModel?> FindStudentByIdAsync(Guid studentId);
    
    Task<List<CustomerSearchResult>> SearchAccountsLocallyAsync(string query);
    
    Task<List<Guid>> GetBlockedProductIdsAsync(Guid studentId);
    
    Task AdjustBalanceLocallyAsync(Guid studentId, decimal amountDelta, decimal spentDelta);

    /// <summary>
    /// Restrictions are keyed by student id, each holding a list of blocked products.
    /// </summary>
    Task UpsertStudentsAsync(IEnumerable<LocalStudentDto> students, Dictionary<Guid, List<BlockedProductInfo>> restrictions);
}
