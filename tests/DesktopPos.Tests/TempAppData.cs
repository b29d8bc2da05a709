using Microsoft.Data.Sqlite;
using MitaRix.DesktopPos.Data;

// Every test points the process-wide application-data folder at its own temporary folder, so the
// tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MitaRix.DesktopPos.Tests;

/// <summary>
/// Points the application-data folder (XDG_CONFIG_HOME here) at a fresh temporary folder and opens
/// the offline database there, as the program does at start.
/// </summary>
public sealed class TempAppData : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-tests-" + Guid.NewGuid().ToString("N"));

    public LocalDatabase Database { get; }

    private TempAppData()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        Database = new LocalDatabase();
    }

    public static async Task<TempAppData> CreateAsync()
    {
        var appData = new TempAppData();
        await appData.Database.InitializeAsync();
        return appData;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
