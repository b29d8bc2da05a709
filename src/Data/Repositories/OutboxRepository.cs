/*
 * Keeps an offline queue of sales, top-ups and refunds in a local database through Dapper, so they
 * can be uploaded later. New rows go in with SyncStatus 0 and SyncAttempts 0. The pending readers
 * return status-0 rows oldest first, up to a limit. After an upload, the caller either marks rows
 * as status 1 with a SyncedAtUtc stamp or records a failed attempt, which leaves the row pending
 * for the next pass. A pending sale can be cancelled to status 2, and PurgeOldSyncedAsync later
 * deletes finished rows older than a cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace MitaRix.DesktopPos.Data.Repositories;

public class OutboxRepository : IOutboxRepository
{
    /// <summary>
    /// Factory that every method uses to open its own connection, which is disposed when the method
    /// returns.
    /// </summary>
    private readonly ILocalDatabase _database;
    
    public OutboxRepository(ILocalDatabase database)
    {
        _database = database;
    }

    public async Task QueueSaleAsync(OutboxSaleDto sale)
    {
        using var conn = _database.CreateConnection();
        // The transaction makes the sale header and its item rows land together; if any insert
        // throws, the transaction is disposed without Commit and rolls back, so no half-written
        // sale is queued.
        using var tx = conn.BeginTransaction();
        
        var sqlInsert = @"
            INSERT INTO OutboxSales (IdempotencyKey, ReceiptNo, StudentId, CardUid, PaymentType, TotalAmount, CashGiven, ChangeAmount, SoldAtUtc, SyncStatus, SyncAttempts)
            VALUES (@IdempotencyKey, @ReceiptNo, @StudentId, @CardUid, @PaymentType, @TotalAmount, @CashGiven, @ChangeAmount, @SoldAtUtc, 0, 0);";
            
        // Dapper binds the DTO's properties by name to the @ parameters, while SyncStatus and
        // SyncAttempts are fixed at 0 in the SQL so every new sale starts pending with no
        // attempts.
        await conn.ExecuteAsync(sqlInsert, sale, tx);

        var sqlItem = @"
            INSERT INTO OutboxSaleItems (Id, SaleIdempotencyKey, ProductId, ProductName, UnitPrice, Quantity, LineTotal)
            VALUES (@Id, @SaleIdempotencyKey, @ProductId, @ProductName, @UnitPrice, @Quantity, @LineTotal);";
            
        // Each item is inserted on its own within the same transaction; the link to the sale is
        // the item's own SaleIdempotencyKey, which this method does not set from the sale.
        foreach (var item in sale.Items)
        {
            await conn.ExecuteAsync(sqlItem, item, tx);
        }

        tx.Commit();
    }

    public async Task QueueTopUpAsync(OutboxTopUpDto topUp)
    {
        using var conn = _database.CreateConnection();
        const string sql = @"
            INSERT INTO OutboxTopUps (IdempotencyKey, ReceiptNo, StudentId, CardUid, Amount, PaymentMethod, Note, CreatedAtUtc, SyncStatus, SyncAttempts)
            VALUES (@IdempotencyKey, @ReceiptNo, @StudentId, @CardUid, @Amount, @PaymentMethod, @Note, @CreatedAtUtc, 0, 0);";
        // A single-statement insert, so no transaction is opened; the status and attempt counters
        // start at 0 as for sales.
        await conn.ExecuteAsync(sql, topUp);
    }

    /// <summary>
    /// Fetches pending sales along with their items.
    /// </summary>
    public async Task<List<OutboxSaleDto>> GetPendingSalesAsync(int limit = 50)
    {
        using var conn = _database.CreateConnection();
        
        // Ordering by SoldAtUtc sends sales in the order they happened, and LIMIT caps the batch
        // size (default 50).
        const string sqlSales = "SELECT * FROM OutboxSales WHERE SyncStatus = 0 ORDER BY SoldAtUtc ASC LIMIT @Limit;";
        var sales = (await conn.QueryAsync<OutboxSaleDto>(sqlSales, new { Limit = limit })).ToList();
        
        // Returning here skips the item query, so Dapper never has to expand an empty IN list.
        if (!sales.Any()) return sales;
        
        var keys = sales.Select(s => s.IdempotencyKey).ToList();
        // Dapper expands IN @Keys into one parameter per key, so all items for the batch come back
        // in a single query.
        const string sqlItems = "SELECT * FROM OutboxSaleItems WHERE SaleIdempotencyKey IN @Keys;";
        var allItems = (await conn.QueryAsync<OutboxSaleItemDto>(sqlItems, new { Keys = keys })).ToList();
        
        // For example, three sales with 2, 0 and 1 items yield a dictionary with two entries; the
        // sale with no items is skipped below and keeps the Items value the DTO already had.
        var itemsDict = allItems.GroupBy(i => i.SaleIdempotencyKey)
                                .ToDictionary(g => g.Key, g => g.ToList());
                                
        foreach (var sale in sales)
        {
            if (itemsDict.TryGetValue(sale.IdempotencyKey, out var items))
            {
                sale.Items = items;
            }
        }
        
        return sales;
    }

    public async Task<List<OutboxTopUpDto>> GetPendingTopUpsAsync(int limit = 50)
    {
        using var conn = _database.CreateConnection();
        const string sql = "SELECT * FROM OutboxTopUps WHERE SyncStatus = 0 ORDER BY CreatedAtUtc ASC LIMIT @Limit;";
        return (await conn.QueryAsync<OutboxTopUpDto>(sql, new { Limit = limit })).ToList();
    }

    public async Task QueueRefundAsync(OutboxRefundDto refund)
    {
        using var conn = _database.CreateConnection();
        const string sql = @"
            INSERT INTO OutboxRefunds (IdempotencyKey, SaleId, ReceiptNo, StudentId, RefundedAmount, PaymentType, CashierUserName, Reason, CreatedAtUtc, SyncStatus, SyncAttempts)
            VALUES (@IdempotencyKey, @SaleId, @ReceiptNo, @StudentId, @RefundedAmount, @PaymentType, @CashierUserName, @Reason, @CreatedAtUtc, 0, 0);";
        await conn.ExecuteAsync(sql, new
        {
            refund.IdempotencyKey,
            SaleId = refund.SaleId.ToString(),
            refund.ReceiptNo,
            refund.StudentId,
            refund.RefundedAmount,
            refund.PaymentType,
            refund.CashierUserName,
            refund.Reason,
            refund.CreatedAtUtc
        });
    }

    public async Task<List<OutboxRefundDto>> GetPendingRefundsAsync(int limit = 50)
    {
        using var conn = _database.CreateConnection();
        const string sql = "SELECT * FROM OutboxRefunds WHERE SyncStatus = 0 ORDER BY CreatedAtUtc ASC LIMIT @Limit;";
        // Rows are read as dynamic so that the text SaleId and the numeric columns can be
        // converted by hand instead of mapped directly.
        var rows = await conn.QueryAsync<dynamic>(sql, new { Limit = limit });
        var list = new List<OutboxRefundDto>();
        foreach (var r in rows)
        {
            list.Add(new OutboxRefundDto
            {
                IdempotencyKey = (string)r.IdempotencyKey,
                SaleId = Guid.TryParse((string)r.SaleId, out var g) ? g : Guid.Empty,
                ReceiptNo = (string)r.ReceiptNo,
                StudentId = (string)r.StudentId,
                RefundedAmount = Convert.ToDecimal(r.RefundedAmount),
                PaymentType = (string)r.PaymentType,
                CashierUserName = (string)(r.CashierUserName ?? ""),
                Reason = (string)(r.Reason ?? ""),
                CreatedAtUtc = (string)r.CreatedAtUtc,
                SyncStatus = Convert.ToInt32(r.SyncStatus)
            });
        }
        return list;
    }

    public async Task<bool> CancelPendingSaleAsync(string saleIdOrIdempotencyKey)
    {
        using var conn = _database.CreateConnection();
        // Only pending rows match, so an already synced or already cancelled sale is left
        // unchanged and the method returns false; the argument is compared to IdempotencyKey only.
        const string sql = "UPDATE OutboxSales SET SyncStatus = 2 WHERE IdempotencyKey = @Key AND SyncStatus = 0;";
        var affected = await conn.ExecuteAsync(sql, new { Key = saleIdOrIdempotencyKey });
        // PurgeOldSyncedAsync clears cancelled sales by SyncedAtUtc as well, so the cancel time is
        // kept there.
        if (affected > 0) await conn.ExecuteAsync("UPDATE OutboxSales SET SyncedAtUtc = @Now WHERE IdempotencyKey = @Key;", new { Key = saleIdOrIdempotencyKey, Now = DateTime.UtcNow.ToString("O") });
        return affected > 0;
    }

    public async Task<int> GetPendingCountAsync()
    {
        using var conn = _database.CreateConnection();
        const string sqlSales = "SELECT COUNT(1) FROM OutboxSales WHERE SyncStatus = 0;";
        const string sqlTopUps = "SELECT COUNT(1) FROM OutboxTopUps WHERE SyncStatus = 0;";
        const string sqlRefunds = "SELECT COUNT(1) FROM OutboxRefunds WHERE SyncStatus = 0;";
        
        var countSales = await conn.ExecuteScalarAsync<int>(sqlSales);
        var countTopUps = await conn.ExecuteScalarAsync<int>(sqlTopUps);
        var countRefunds = await conn.ExecuteScalarAsync<int>(sqlRefunds);
        
        // Failed attempts keep status 0, so they are still counted here; for example, 2 sales, 1
        // top-up and 0 refunds give 3.
        return countSales + countTopUps + countRefunds;
    }

    public async Task MarkSalesSyncedAsync(IEnumerable<string> idempotencyKeys)
    {
        using var conn = _database.CreateConnection();
        const string sql = "UPDATE OutboxSales SET SyncStatus = 1, SyncedAtUtc = @Now WHERE IdempotencyKey = @Key;";
        // One timestamp is used for the whole batch; the "O" round-trip format of a UTC time has a
        // fixed width, so string comparison against the purge cutoff orders it correctly.
        var now = DateTime.UtcNow.ToString("O");
        
        // A key that matches no row updates nothing and raises no error.
        foreach (var key in idempotencyKeys)
        {
            await conn.ExecuteAsync(sql, new { Key = key, Now = now });
        }
    }

    public async Task MarkTopUpsSyncedAsync(IEnumerable<string> idempotencyKeys)
    {
        using var conn = _database.CreateConnection();
        const string sql = "UPDATE OutboxTopUps SET SyncStatus = 1, SyncedAtUtc = @Now WHERE IdempotencyKey = @Key;";
        var now = DateTime.UtcNow.ToString("O");
        
        foreach (var key in idempotencyKeys)
        {
            await conn.ExecuteAsync(sql, new { Key = key, Now = now });
        }
    }

    public async Task MarkRefundsSyncedAsync(IEnumerable<string> idempotencyKeys)
    {
        using var conn = _database.CreateConnection();
        const string sql = "UPDATE OutboxRefunds SET SyncStatus = 1, SyncedAtUtc = @Now WHERE IdempotencyKey = @Key;";
        var now = DateTime.UtcNow.ToString("O");
        foreach (var key in idempotencyKeys)
        {
            await conn.ExecuteAsync(sql, new { Key = key, Now = now });
        }
    }

    public async Task RecordSaleFailureAsync(string idempotencyKey, string error)
    {
        using var conn = _database.CreateConnection();
        // SyncStatus is not changed, so the sale stays pending and is picked up again; this method
        // sets no limit on SyncAttempts.
        const string sql = "UPDATE OutboxSales SET SyncAttempts = SyncAttempts + 1, LastErrorMessage = @Error WHERE IdempotencyKey = @Key;";
        await conn.ExecuteAsync(sql, new { Key = idempotencyKey, Error = error });
    }

    public async Task RecordTopUpFailureAsync(string idempotencyKey, string error)
    {
        using var conn = _database.CreateConnection();
        // Same as for sales: the attempt count rises and the last error is overwritten, but the
        // top-up stays pending.
        const string sql = "UPDATE OutboxTopUps SET SyncAttempts = SyncAttempts + 1, LastErrorMessage = @Error WHERE IdempotencyKey = @Key;";
        await conn.ExecuteAsync(sql, new { Key = idempotencyKey, Error = error });
    }

    public async Task RecordRefundFailureAsync(string idempotencyKey, string error)
    {
        using var conn = _database.CreateConnection();
        // Same as for sales: the attempt count rises and the last error is overwritten, but the
        // refund stays pending.
        const string sql = "UPDATE OutboxRefunds SET SyncAttempts = SyncAttempts + 1, LastErrorMessage = @Error WHERE IdempotencyKey = @Key;";
        await conn.ExecuteAsync(sql, new { Key = idempotencyKey, Error = error });
    }

    public async Task PurgeOldSyncedAsync(int daysToKeep = 7)
    {
        using var conn = _database.CreateConnection();
        // With the default of 7, rows whose SyncedAtUtc is more than seven days before now fall
        // below the cutoff.
        var cutoff = DateTime.UtcNow.AddDays(-daysToKeep).ToString("O");
        
        // Durumu 2 olan satışlar da senkronize edilmişlerle birlikte temizlenir
        const string sqlItems = "DELETE FROM OutboxSaleItems WHERE SaleIdempotencyKey IN (SELECT IdempotencyKey FROM OutboxSales WHERE (SyncStatus = 1 OR SyncStatus = 2) AND SyncedAtUtc < @Cutoff);";
        const string sqlSales = "DELETE FROM OutboxSales WHERE (SyncStatus = 1 OR SyncStatus = 2) AND SyncedAtUtc < @Cutoff;";
        // Top-ups and refunds are purged only when synced (status 1), since only sales can be
        // cancelled to status 2.
        const string sqlTopUps = "DELETE FROM OutboxTopUps WHERE SyncStatus = 1 AND SyncedAtUtc < @Cutoff;";
        const string sqlRefunds = "DELETE FROM OutboxRefunds WHERE SyncStatus = 1 AND SyncedAtUtc < @Cutoff;";
        
        // Items are deleted first because their subquery looks up the sale rows; deleting the
        // sales first would leave those items with nothing to match.
        await conn.ExecuteAsync(sqlItems, new { Cutoff = cutoff });
        await conn.ExecuteAsync(sqlSales, new { Cutoff = cutoff });
        await conn.ExecuteAsync(sqlTopUps, new { Cutoff = cutoff });
        await conn.ExecuteAsync(sqlRefunds, new { Cutoff = cutoff });
    }
}
