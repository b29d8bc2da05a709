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

        foreach (var query in new[] { "04a10f2b", "1042", "Yılmaz" })
        {
            var found = await repo.FindStudentAsync(query);
            Assert.NotNull(found);
            Assert.Equal(ayse.Id, found!.SubjectId);
            Assert.Equal("Okul No: 1042", found.Identifier);
            Assert.Equal(85.5m, found.Balance);
            Assert.Equal(40m, found.RemainingDailyLimit);
            var product = Assert.Single(found.BlockedProducts);
            Assert.Equal(blocked.ProductId, product.ProductId);
            Assert.Equal("Kola", product.ProductName);
        }

        Assert.Null(await repo.FindStudentAsync("9999"));
    }
}
