/*
 * Tests the offline person cache: lookup by card, school number or name, local balance and
 * daily-spend changes, netting of the pending outbox on upsert, staff labelling, and rebuilding of
 * blocked products. Each upsert takes the people plus a map from person id to that person's
 * blocked products. Every test reads the results back through the find and search methods.
 */
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Tests;

public class LocalStudentRepositoryTests
{
    [Fact]
    public async Task OfflineLookupFindsUpsertedPersonByCardSchoolNumberAndName()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = new LocalStudentRepository(appData.Database);
        var ayse = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1042, NfcCardUid = "04A10F2B", FullName = "Ayşe Yılmaz", ClassName = "7-B", CachedBalance = 85.5m, DailySpendingLimit = 40m };
        var other = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1043, NfcCardUid = "0B22C3D4", FullName = "Mehmet Demir", ClassName = "8-A", CachedBalance = 10m };
        var blocked = new BlockedProductInfo { ProductId = Guid.NewGuid(), ProductName = "Kola" };

        await repo.UpsertStudentsAsync(new[] { ayse, other }, new Dictionary<Guid, List<BlockedProductInfo>> { [ayse.Id] = new() { blocked } });

        // The card UID is stored in uppercase but queried in lowercase, and the name query holds
        // only the surname. Lookup must therefore ignore case on the card and match part of the
        // name.
        foreach (var query in new[] { "04a10f2b", "1042", "Yılmaz" })
        {
            var found = await repo.FindStudentAsync(query);
            Assert.NotNull(found);
            Assert.Equal(ayse.Id, found!.SubjectId);
            // The identifier is built from the school number with the "Okul No: " prefix. The
            // remaining limit equals the full daily limit of 40, since nothing has been spent yet.
            Assert.Equal(("Okul No: 1042", 1042), (found.Identifier, found.SchoolNumber));
            Assert.Equal(85.5m, found.Balance);
            Assert.Equal(40m, found.RemainingDailyLimit);
            var product = Assert.Single(found.BlockedProducts);
            Assert.Equal(blocked.ProductId, product.ProductId);
            Assert.Equal("Kola", product.ProductName);
        }

        // An unknown school number gives null.
        Assert.Null(await repo.FindStudentAsync("9999"));
    }

    [Fact]
    public async Task LocalBalanceAndDailySpendingNeverGoBelowZero()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = new LocalStudentRepository(appData.Database);
        var person = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1043, FullName = "Mehmet Yılmaz", CachedBalance = 20m, DailySpendingLimit = 50m };
        await repo.UpsertStudentsAsync(new[] { person }, new());

        // A balance of 20 minus 35 is clamped to 0 instead of -15. The amount spent today rises to
        // 35, and the remaining limit is 50 - 35 = 15.
        await repo.AdjustBalanceLocallyAsync(person.Id, -35m, 35m);
        var spent = await repo.FindStudentByIdAsync(person.Id);
        Assert.Equal((0m, 35m, 15m), (spent!.Balance, spent.TodaySpent, spent.RemainingDailyLimit));

        // The refund adds 10 to the zero balance and takes 50 from the 35 spent, which is clamped
        // to 0.
        await repo.AdjustBalanceLocallyAsync(person.Id, 10m, -50m);
        var refunded = await repo.FindStudentByIdAsync(person.Id);
        Assert.Equal((10m, 0m), (refunded!.Balance, refunded.TodaySpent));
    }

    [Fact]
    public async Task UpsertOfANewPersonNetsThePendingOutbox()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = new LocalStudentRepository(appData.Database);
        var outbox = new OutboxRepository(appData.Database);
        var id = Guid.NewGuid();
        var syncedSale = OutboxRepositoryTests.Sale(DateTime.UtcNow, id, 50m);
        await outbox.QueueSaleAsync(OutboxRepositoryTests.Sale(DateTime.UtcNow, id, 35m));
        await outbox.QueueSaleAsync(OutboxRepositoryTests.Sale(DateTime.UtcNow, Guid.NewGuid(), 10m));
        await outbox.QueueSaleAsync(syncedSale);
        await outbox.MarkSalesSyncedAsync(new[] { syncedSale.IdempotencyKey });
        await outbox.QueueTopUpAsync(OutboxRepositoryTests.TopUp(id, 20m));

        // The cached 100 minus this person's still-pending 35 sale gives 65, and adding the
        // pending 20 top-up gives 85. The synced 50 sale and the other person's 10 sale are not
        // counted.
        await repo.UpsertStudentsAsync(new[] { new LocalStudentDto { Id = id, SchoolNumber = 1107, FullName = "Zeynep Kaya", CachedBalance = 100m } }, new());

        Assert.Equal(85m, (await repo.FindStudentByIdAsync(id))!.Balance);
    }

    [Fact]
    public async Task StaffAreIdentifiedByClassNameOrPersonel()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = new LocalStudentRepository(appData.Database);
        // The empty TypeLabel lets the test show that the label is derived from the Staff subject
        // type.
        var accountant = new LocalStudentDto { Id = Guid.NewGuid(), SubjectType = "Staff", TypeLabel = "", FullName = "Ali Demir", ClassName = "Muhasebe", CachedBalance = 200m };
        var cook = new LocalStudentDto { Id = Guid.NewGuid(), SubjectType = "Staff", TypeLabel = "", FullName = "Veli Demir", CachedBalance = 5m };
        await repo.UpsertStudentsAsync(new[] { accountant, cook }, new());

        var found = await repo.FindStudentByIdAsync(cook.Id);
        // A staff member without a class gets "Personel" as identifier and "Okul Personeli" as
        // class name.
        Assert.Equal(("Personel", "Okul Personeli"), (found!.Identifier, found.ClassName));
        var results = (await repo.SearchAccountsLocallyAsync("Demir")).OrderBy(r => r.FullName).ToList();
        // A staff member who has a class name uses it as identifier. Ordering by full name puts
        // the accountant first.
        Assert.Equal(new[] { "Muhasebe", "Personel" }, results.Select(r => r.Identifier));
        Assert.All(results, r => Assert.Equal("Personel", r.TypeLabel));
    }

    [Fact]
    public async Task RestrictionsAreRebuiltOnlyForThePeopleInTheMap()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = new LocalStudentRepository(appData.Database);
        var ayse = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1042, FullName = "Ayşe Yılmaz" };
        var mehmet = new LocalStudentDto { Id = Guid.NewGuid(), SchoolNumber = 1043, FullName = "Mehmet Yılmaz" };
        var cola = new BlockedProductInfo { ProductId = Guid.NewGuid(), ProductName = "Kola" };
        var toast = new BlockedProductInfo { ProductId = Guid.NewGuid(), ProductName = "Tost" };
        await repo.UpsertStudentsAsync(new[] { ayse, mehmet }, new() { [ayse.Id] = new() { cola }, [mehmet.Id] = new() { toast } });

        // The second map lists only the first person, with an empty list, so only that person's
        // restrictions are cleared. The second person is absent from the map and keeps the toast
        // block.
        await repo.UpsertStudentsAsync(new[] { ayse, mehmet }, new() { [ayse.Id] = new() });

        Assert.Empty(await repo.GetBlockedProductIdsAsync(ayse.Id));
        Assert.Equal(new[] { toast.ProductId }, await repo.GetBlockedProductIdsAsync(mehmet.Id));
    }
}
