using System.Collections.Concurrent;
using MitaRix.DesktopPos.Synchronization;

namespace MitaRix.DesktopPos.Tests;

public class NetworkWatcherTests
{
    [Fact]
    public async Task OnlineAgainstTheServerThenOfflineOnceWhenItStopsAnswering()
    {
        await using var server = await StandInServer.StartAsync();
        var watcher = new NetworkWatcher(server.Settings, TimeSpan.FromMilliseconds(100));
        var changes = new ConcurrentQueue<bool>();
        watcher.ConnectivityChanged += changes.Enqueue;

        watcher.Start();
        await StandInServer.WaitUntilAsync(() => watcher.IsOnline);
        server.Settings.ServerUrl = StandInServer.ClosedPortUrl();
        await StandInServer.WaitUntilAsync(() => !watcher.IsOnline);
        // Five more 100 ms polls pass while offline, so a repeated false would show; the event
        // fires only when the state changes.
        await Task.Delay(500);
        watcher.Stop();

        Assert.Equal(new[] { true, false }, changes);
    }
}
