/*
 * Tests the outbox that holds sales, top-ups and refunds until they are synced: ordering,
 * failures, cancellation, decimal round-trips and purging of old rows. The other repository tests
 * also use the static Sale and TopUp builders to queue entries. The purge test uses Dapper to
 * backdate sync times and count rows directly in the tables.
 */
using Dapper;
using MitaRix.DesktopPos.Data.Repositories;

namespace MitaRix.DesktopPos.Tests;

public class OutboxRepositoryTests
{
    /// <summary>
    /// A card sale of one line, sold at the given time.
    /// </summary>
    public static OutboxSaleDto Sale(DateTime soldAtUtc, Guid? studentId = null, decimal total = 35m)
    {
        // The same key goes on the sale and on its single item, which ties the item row to its
        // sale.
        var key = Guid.NewGuid().ToString();
        return new OutboxSaleDto
        {
            IdempotencyKey = key,
            ReceiptNo = "SAT-" + soldAtUtc.ToString("HHmmss"),
            StudentId = studentId?.ToString(),
            PaymentType = "Bakiye",
            TotalAmount = total,
            SoldAtUtc = soldAtUtc.ToString("O"),
            Items = { new OutboxSaleItemDto { Id = Guid.NewGuid().ToString(), SaleIdempotencyKey = key, ProductId = Guid.NewGuid().ToString(), ProductName = "Kaşarlı Tost", UnitPrice = total, Quantity = 1, LineTotal = total } }
        };
    }

    /// <summary>
    /// Builds a cash top-up with a fresh key and the current UTC time; only the person and the
    /// amount vary between calls.
    /// </summary>
    public static OutboxTopUpDto TopUp(Guid studentId, decimal amount) => new()
    {
        IdempotencyKey = Guid.NewGuid().ToString(),
        ReceiptNo = "TOP-1",
        StudentId = studentId.ToString(),
        Amount = amount,
        PaymentMethod = "Nakit",
        CreatedAtUtc = DateTime.UtcNow.ToString("O")
    };

    [Fact]
    public async Task QueuedSalesComeBackOldestFirstWithTheirItemsUntilSynced()
    {
        using var appData = await TempAppData.CreateAsync();
        var outbox = new OutboxRepository(appData.Database);
        // The newer sale is queued first, so the expected order can only come from the sold time,
        // not from insertion order.
        var newer = Sale(DateTime.UtcNow);
        var older = Sale(DateTime.UtcNow.AddMinutes(-5));

        await outbox.QueueSaleAsync(newer);
        await outbox.QueueSaleAsync(older);
        var pending = await outbox.GetPendingSalesAsync();
        Assert.Equal(new[] { older.IdempotencyKey, newer.IdempotencyKey }, pending.Select(s => s.IdempotencyKey));
        Assert.Equal("Kaşarlı Tost", Assert.Single(pending[0].Items).ProductName);
        Assert.Equal(2, await outbox.GetPendingCountAsync());

        // Recording a failure keeps the sale pending, while the synced sale drops out of both the
        // list and the count.
        await outbox.RecordSaleFailureAsync(older.IdempotencyKey, "Sunucu hatası");
        await outbox.MarkSalesSyncedAsync(new[] { newer.IdempotencyKey });
        Assert.Equal(older.IdempotencyKey, Assert.Single(await outbox.GetPendingSalesAsync()).IdempotencyKey);
        Assert.Equal(1, await outbox.GetPendingCountAsync());
    }

    [Fact]
    public async Task PendingTopUpsAndSalesComeBackWithWholeAndFractionalAmounts()
    {
        using var appData = await TempAppData.CreateAsync();
        var outbox = new OutboxRepository(appData.Database);
        // SQLite keeps 10 as an integer and -5.5 as a real in the same DECIMAL column.
        await outbox.QueueTopUpAsync(TopUp(Guid.NewGuid(), 10m));
        await outbox.QueueTopUpAsync(TopUp(Guid.NewGuid(), -5.5m));
        await outbox.QueueSaleAsync(Sale(DateTime.UtcNow.AddMinutes(-1), total: 35m));
        await outbox.QueueSaleAsync(Sale(DateTime.UtcNow, total: 12.25m));

        // The amounts are sorted inside the assertion, so only their values are checked: the whole
        // and the fractional amount must read back as the same decimals.
        Assert.Equal(new[] { -5.5m, 10m }, (await outbox.GetPendingTopUpsAsync()).Select(t => t.Amount).Order());
        var sales = await outbox.GetPendingSalesAsync();
        // Sales come back oldest first, so 35 comes before 12.25.
        Assert.Equal(new[] { 35m, 12.25m }, sales.Select(s => s.TotalAmount));
        Assert.Equal(new[] { 35m, 12.25m }, sales.Select(s => Assert.Single(s.Items).UnitPrice));
    }

    [Fact]
    public async Task CancelPendingSaleCancelsOnlyAPendingSale()
    {
        using var appData = await TempAppData.CreateAsync();
        var outbox = new OutboxRepository(appData.Database);
        var pending = Sale(DateTime.UtcNow);
        var synced = Sale(DateTime.UtcNow);
        await outbox.QueueSaleAsync(pending);
        await outbox.QueueSaleAsync(synced);
        await outbox.MarkSalesSyncedAsync(new[] { synced.IdempotencyKey });

        // Cancel returns true for a pending sale and false for one already synced, and nothing is
        // left pending afterwards.
        Assert.True(await outbox.CancelPendingSaleAsync(pending.IdempotencyKey));
        Assert.False(await outbox.CancelPendingSaleAsync(synced.IdempotencyKey));
        Assert.Empty(await outbox.GetPendingSalesAsync());
        Assert.Equal(0, await outbox.GetPendingCountAsync());
    }

    [Fact]
    public async Task QueuedRefundComesBackWithItsSaleId()
    {
        using var appData = await TempAppData.CreateAsync();
        var outbox = new OutboxRepository(appData.Database);
        var saleId = Guid.NewGuid();

        await outbox.QueueRefundAsync(new OutboxRefundDto { IdempotencyKey = Guid.NewGuid().ToString(), SaleId = saleId, ReceiptNo = "SAT-1", RefundedAmount = 35m, PaymentType = "Bakiye", CashierUserName = "kasiyer", Reason = "İade", CreatedAtUtc = DateTime.UtcNow.ToString("O") });

        // The sale id must read back as the same Guid along with the amount, and the refund counts
        // toward the pending total.
        var refund = Assert.Single(await outbox.GetPendingRefundsAsync());
        Assert.Equal((saleId, 35m), (refund.SaleId, refund.RefundedAmount));
        Assert.Equal(1, await outbox.GetPendingCountAsync());
    }

    [Fact]
    public async Task PurgeRemovesSyncedAndCancelledRowsOlderThanTheDaysKeptWithTheirItems()
    {
        using var appData = await TempAppData.CreateAsync();
        var outbox = new OutboxRepository(appData.Database);
        var old = Sale(DateTime.UtcNow.AddDays(-10));
        var cancelled = Sale(DateTime.UtcNow.AddDays(-10));
        var recent = Sale(DateTime.UtcNow);
        var oldTopUp = TopUp(Guid.NewGuid(), 20m);
        // There are three sales: one to be synced and backdated, one to be cancelled while
        // pending, and one synced now that stays recent.
        foreach (var sale in new[] { old, cancelled, recent }) await outbox.QueueSaleAsync(sale);
        await outbox.QueueTopUpAsync(oldTopUp);
        await outbox.MarkSalesSyncedAsync(new[] { old.IdempotencyKey, recent.IdempotencyKey });
        await outbox.MarkTopUpsSyncedAsync(new[] { oldTopUp.IdempotencyKey });
        await outbox.CancelPendingSaleAsync(cancelled.IdempotencyKey);
        using var conn = appData.Database.CreateConnection();
        // Every time the outbox kept, but the recent sale's, moves ten days back.
        var tenDaysAgo = new { Time = DateTime.UtcNow.AddDays(-10).ToString("O"), Recent = recent.IdempotencyKey };
        // Backdating only rows that have a sync time, except the recent sale, leaves that sale as
        // the only row inside the seven-day window.
        await conn.ExecuteAsync("UPDATE OutboxSales SET SyncedAtUtc = @Time WHERE SyncedAtUtc IS NOT NULL AND IdempotencyKey <> @Recent;", tenDaysAgo);
        await conn.ExecuteAsync("UPDATE OutboxTopUps SET SyncedAtUtc = @Time;", tenDaysAgo);

        // With seven days kept, sales synced ten days back fall outside the window and must go
        // together with their items. The cancelled sale, sold ten days ago, must go too.
        await outbox.PurgeOldSyncedAsync(7);

        Assert.Equal(new[] { recent.IdempotencyKey }, await conn.QueryAsync<string>("SELECT IdempotencyKey FROM OutboxSales;"));
        Assert.Equal(new[] { recent.IdempotencyKey }, await conn.QueryAsync<string>("SELECT SaleIdempotencyKey FROM OutboxSaleItems;"));
        // The only top-up was synced and backdated, so no top-up row remains.
        Assert.Equal(0, await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM OutboxTopUps;"));
    }
}
