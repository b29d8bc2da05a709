using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Tests;

public class PosApiServiceTests
{
    [Fact]
    public async Task InquiryFindsPersonByLowerCaseCardAndBySubjectId()
    {
        await using var server = await StandInServer.StartAsync();
        var api = new PosApiService(server.Settings);

        // The card UID is given in lower case, yet the person is found, so the lookup must not
        // depend on the letter case of the hex.
        var byCard = await api.InquiryAsync("04a10f2b");
        Assert.True(byCard!.Found);
        Assert.Equal("Ayşe Yılmaz", byCard.FullName);
        Assert.Equal(("Okul No: 1042", 1042), (byCard.Identifier, byCard.SchoolNumber));
        Assert.Equal(150m, byCard.Balance);
        Assert.Equal("Kola 330 ml", Assert.Single(byCard.BlockedProducts).ProductName);

        // This is the lookup by subject id and type, with an identifier string passed as well.
        var byId = await api.InquiryAsync("Okul No: 1043", StandInServer.MehmetId, "Student");
        Assert.Equal("Mehmet Yılmaz", byId!.FullName);
        Assert.Equal(50m, byId.RemainingDailyLimit);

        var staff = await api.InquiryAsync("a1b2c3d4");
        Assert.Equal(("Staff", "Personel", "Personel"), (staff!.SubjectType, staff.TypeLabel, staff.Identifier));

        // An unknown card passes whether the reply is null or a response with Found false.
        var unknown = await api.InquiryAsync("FFFFFFFF");
        Assert.False(unknown?.Found ?? false);
    }

    [Fact]
    public async Task SearchGivesEveryMatchAndAnEmptyListForNoMatchOrNoServer()
    {
        await using var server = await StandInServer.StartAsync();
        var api = new PosApiService(server.Settings);

        // The lower-case query matches both seeded names; the order of results is not checked, so
        // they are sorted before the comparison.
        var results = await api.SearchCustomersAsync("yılmaz");
        Assert.Equal(new[] { "Ayşe Yılmaz", "Mehmet Yılmaz" }, results!.Select(r => r.FullName).OrderBy(n => n));
        Assert.Empty((await api.SearchCustomersAsync("Xyz"))!);

        // Changes the URL on the same settings object the service was built with, to a port where
        // nothing listens; the search must then give an empty list, not throw.
        server.Settings.ServerUrl = StandInServer.ClosedPortUrl();
        Assert.Empty((await api.SearchCustomersAsync("yılmaz"))!);
    }

    [Fact]
    public async Task TopUpMovesTheBalanceAndDeductAboveTheBalanceIsRefused()
    {
        await using var server = await StandInServer.StartAsync();
        var api = new PosApiService(server.Settings);

        var topUp = await api.TopUpAsync(new TopUpRequest { SubjectId = StandInServer.MehmetId, Amount = 25m, PaymentMethod = "Nakit" });
        Assert.True(topUp!.Success);
        Assert.Equal((40m, 65m), (topUp.PreviousBalance, topUp.NewBalance));
        Assert.Equal(65m, (await api.InquiryAsync("0B22C3D4"))!.Balance);

        // 65.01 is one cent above the balance of 65, so the deduct is refused and the balance must
        // stay at 65.
        var deduct = await api.DeductAsync(new DeductRequest { SubjectId = StandInServer.MehmetId, Amount = 65.01m, Reason = "Nakit İade" });
        Assert.False(deduct!.Success);
        Assert.Equal(65m, (await api.InquiryAsync("0B22C3D4"))!.Balance);
    }
}
