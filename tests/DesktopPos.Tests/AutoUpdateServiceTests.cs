using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Tests;

public class AutoUpdateServiceTests
{
    [Fact]
    public async Task RaisesUpdateAvailableOnlyWhenTheServerVersionIsNewer()
    {
        await using var server = await StandInServer.StartAsync();
        var updateService = new UpdateService(new PosApiService(server.Settings));

        var older = new AutoUpdateService(updateService, "1.0.0.0");
        AppVersionInfo? offered = null;
        older.UpdateAvailableDetected += info => offered = info;
        await older.CheckNowAsync();
        Assert.Equal("1.1.0", offered?.Version);
        Assert.StartsWith("https://", offered!.DownloadUrl);

        // The current version equals the one the server offers, so no event may be raised.
        var same = new AutoUpdateService(updateService, "1.1.0");
        var raised = false;
        same.UpdateAvailableDetected += _ => raised = true;
        await same.CheckNowAsync();
        Assert.False(raised);
    }
}
