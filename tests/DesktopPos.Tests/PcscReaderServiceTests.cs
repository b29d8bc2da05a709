using System.Collections.Concurrent;
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Tests;

public class PcscReaderServiceTests
{
    [Fact]
    public async Task CardIsReportedOnceAsUpperCaseHexWhileItStaysAndNotAfterStop()
    {
        // Empties the reader before Start, so the first event can only come from the card placed
        // later.
        StandInDevices.PlaceCard();
        using var reader = new PcscReaderService();
        var events = new ConcurrentQueue<(string Uid, DateTime At)>();
        // Each UID is stored with its arrival time, so the gaps between repeated reports and the
        // moment of Stop can be checked.
        reader.CardDetected += uid => events.Enqueue((uid, DateTime.UtcNow));
        reader.Start();

        StandInDevices.PlaceCard(0x04, 0xA1, 0x0F);
        await StandInServer.WaitUntilAsync(() => !events.IsEmpty);
        // Keeps the card on for one more second, which stays inside the 1.5 s repeat gap.
        await Task.Delay(1000);
        reader.Stop();
        var stoppedAt = DateTime.UtcNow;
        StandInDevices.PlaceCard(0x0B, 0x22, 0xC3, 0xD4);
        await Task.Delay(1000);
        StandInDevices.PlaceCard();

        var first = events.First();
        // The bytes 04, A1 and 0F become "04A10F": two upper-case digits per byte, with no
        // separators.
        Assert.Equal("04A10F", first.Uid);
        // A card that stays is reported again only after 1.5 s, so the polls before that are silent.
        Assert.DoesNotContain(events.Skip(1), e => e.At - first.At < TimeSpan.FromSeconds(1.5));
        Assert.DoesNotContain(events, e => e.Uid != "04A10F" || e.At > stoppedAt);
    }

    [Fact]
    public async Task CardIsFoundAgainAfterTheReaderServiceRestarts()
    {
        StandInDevices.PlaceCard();
        using var reader = new PcscReaderService();
        var events = new ConcurrentQueue<string>();
        reader.CardDetected += events.Enqueue;
        reader.Start();
        await Task.Delay(500);

        // Contexts made before this call stop working, so the card below can only be seen if the
        // service gets past the restart.
        StandInDevices.RestartReaderService();
        StandInDevices.PlaceCard(0x7F, 0x3E, 0x9A, 0x10);
        await StandInServer.WaitUntilAsync(() => !events.IsEmpty);
        reader.Stop();
        StandInDevices.PlaceCard();

        Assert.Equal("7F3E9A10", events.First());
    }
}
