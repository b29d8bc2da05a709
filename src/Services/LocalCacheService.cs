/*
 * Reads and writes the till settings and the bootstrap data as indented JSON files. Both files sit
 * in the folder of the offline database file, fixed at construction.
 */
using System.IO;
using System.Text.Json;
using MitaRix.DesktopPos.Data;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

/// <summary>
/// Keeps settings.json and bootstrap.json in the folder of the offline database.
/// </summary>
public class LocalCacheService : ILocalCacheService
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so a hand-edited
    /// settings.json may use either case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _settingsPath;
    private readonly string _bootstrapPath;

    public LocalCacheService(ILocalDatabase database)
    {
        var folder = Path.GetDirectoryName(database.DatabasePath)!;
        _settingsPath = Path.Combine(folder, "settings.json");
        _bootstrapPath = Path.Combine(folder, "bootstrap.json");
    }

    public async Task SaveBootstrapDataAsync(BootstrapData data)
    {
        // Each save replaces the whole file; nothing is merged.
        await File.WriteAllTextAsync(_bootstrapPath, JsonSerializer.Serialize(data, JsonOptions));
    }

    public async Task<BootstrapData?> LoadBootstrapDataAsync()
    {
        if (!File.Exists(_bootstrapPath)) return null;
        // A file holding only JSON null gives null, the same as no file.
        return JsonSerializer.Deserialize<BootstrapData>(await File.ReadAllTextAsync(_bootstrapPath), JsonOptions);
    }

    /// <summary>
    /// With no file the defaults are returned; fields missing from the file keep their defaults.
    /// </summary>
    public PosSettings LoadSettings()
    {
        if (!File.Exists(_settingsPath)) return new PosSettings();
        // Unreadable JSON throws here rather than falling back to the defaults.
        return JsonSerializer.Deserialize<PosSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? new PosSettings();
    }

    public void SaveSettings(PosSettings settings)
    {
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
