/*
 * Tests two parts of the shared local database: the sync watermark kept per key, and the
 * school-data reset that wipes the cached catalogue, people, restrictions and watermark. The reset
 * test first fills each cache table and queues two outbox rows through their repositories, so each
 * assertion after the clear shows what happened to one table.
 */
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Tests;

public class LocalDatabaseTests
{
    [Fact]
    public async Task WatermarkIsNullUntilSetAndThenTheNewestValue()
    {
        using var appData = await TempAppData.CreateAsync();
        var metadata = new SyncMetadataRepository(appData.Database);

        Assert.Null(await metadata.GetLastSyncUtcAsync("DeltaSync"));
        await metadata.SetLastSyncUtcAsync("DeltaSync", "2026-12-14T05:00:00.0000000Z");
        // A second write to the same key must replace the first rather than add to it, and the
        // getter returns the latest string exactly as it was stored.
        await metadata.SetLastSyncUtcAsync("DeltaSync", "2026-12-14T06:00:00.0000000Z");
        Assert.Equal("2026-12-14T06:00:00.0000000Z", await metadata.GetLastSyncUtcAsync("DeltaSync"));
    }

    [Fact]
    public async Task ClearingSchoolDataEmptiesTheCacheAndWatermarkAndKeepsThePendingOutbox()
    {
        using var appData = await TempAppData.CreateAsync();
        var products = new LocalProductRepository(appData.Database);
        var students = new LocalStudentRepository(appData.Database);
        var outbox = new OutboxRepository(appData.Database);
        var metadata = new SyncMetadataRepository(appData.Database);
        var category = new CategoryModel { Id = Guid.NewGuid(), Name = "Yiyecek" };
        var person = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1042, FullName = "Ayşe Yılmaz", CachedBalance = 50m };
        await products.UpsertCategoriesAsync(new[] { category });
        await products.UpsertProductsAsync(new[] { new ProductModel { Id = Guid.NewGuid(), CategoryId = category.Id, CategoryName = category.Name, Name = "Simit", Price = 15m, Barcode = "8690000000028" } });
        await students.UpsertStudentsAsync(new[] { person }, new() { [person.Id] = new() { new BlockedProductInfo { ProductId = Guid.NewGuid(), ProductName = "Kola" } } });
        await metadata.SetLastSyncUtcAsync("DeltaSync", DateTime.UtcNow.ToString("O"));
        await outbox.QueueSaleAsync(OutboxRepositoryTests.Sale(DateTime.UtcNow, person.Id));
        await outbox.QueueTopUpAsync(OutboxRepositoryTests.TopUp(person.Id, 20m));

        // The clear runs directly on the database object rather than through a repository, and
        // every repository is then read again to see its effect.
        await appData.Database.ClearSchoolDataAsync();

        Assert.Empty(await products.GetCategoriesAsync());
        Assert.Empty(await products.GetProductsAsync());
        Assert.Null(await students.FindStudentByIdAsync(person.Id));
        Assert.Empty(await students.GetBlockedProductIdsAsync(person.Id));
        Assert.Null(await metadata.GetLastSyncUtcAsync("DeltaSync"));
        // One sale and one top-up were queued, so two pending entries must survive; unsynced work
        // is kept across a school reset.
        Assert.Equal(2, await outbox.GetPendingCountAsync());
    }
}
