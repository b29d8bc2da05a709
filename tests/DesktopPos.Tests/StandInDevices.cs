using System.Runtime.InteropServices;

namespace MitaRix.DesktopPos.Tests;

/// <summary>
/// The own calls of the card reader and printer stand-ins (stubs/winscard, stubs/winspool).
/// </summary>
public static class StandInDevices
{
    [DllImport("winscard.dll")]
    private static extern void StandInPlaceCard(byte[]? uid, int length);

    /// <summary>
    /// Restarts the reader service, so the contexts made before it stop working.
    /// </summary>
    [DllImport("winscard.dll", EntryPoint = "StandInRestartService")]
    public static extern void RestartReaderService();

    [DllImport("winspool.drv")]
    private static extern int StandInLastJob(byte[]? buffer, int capacity);

    /// <summary>
    /// Puts a card with these UID bytes on the reader, or with none takes it off.
    /// </summary>
    public static void PlaceCard(params byte[] uid) => StandInPlaceCard(uid, uid.Length);

    public static byte[] LastPrintJob()
    {
        var job = new byte[StandInLastJob(null, 0)];
        StandInLastJob(job, job.Length);
        return job;
    }
}
