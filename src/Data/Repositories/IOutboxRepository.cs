/*
 * Contract for an outbox of sales, top-ups and refunds queued locally for later sync. Each kind
 * has queue, limited fetch of pending items, mark-synced and record-failure operations, with the
 * last two keyed by idempotency key.
 */
namespace MitaRix.DesktopPos.Data.Repositories;

public interface IOutboxRepository
{
    Task QueueSaleAsync(OutboxSaleDto sale);
    
    Task QueueTopUpAsync(OutboxTopUpDto topUp);
    
    Task QueueRefundAsync(OutboxRefundDto refund);

    Task<List<OutboxSaleDto>> GetPendingSalesAsync(int limit = 50);
    
    Task<List<OutboxTopUpDto>> GetPendingTopUpsAsync(int limit = 50);
    
    Task<List<OutboxRefundDto>> GetPendingRefundsAsync(int limit = 50);
    
    Task<int> GetPendingCountAsync();

    Task MarkSalesSyncedAsync(IEnumerable<string> idempotencyKeys);
    
    Task MarkTopUpsSyncedAsync(IEnumerable<string> idempotencyKeys);
    
    Task MarkRefundsSyncedAsync(IEnumerable<string> idempotencyKeys);

    Task RecordSaleFailureAsync(string idempotencyKey, string error);
    
    Task RecordTopUpFailureAsync(string idempotencyKey, string error);
    
    Task RecordRefundFailureAsync(string idempotencyKey, string error);

    /// <summary>
    /// One string takes either a sale id or an idempotency key, and the result is reported as a
    /// bool.
    /// </summary>
    Task<bool> CancelPendingSaleAsync(string saleIdOrIdempotencyKey);
    
    Task PurgeOldSyncedAsync(int daysToKeep = 7);
}
