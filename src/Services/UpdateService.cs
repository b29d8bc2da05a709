using System.Diagnostics;
using System.IO;
using System.Net.Http;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

/// <summary>
/// Compares the server's version with the running one and fetches and starts the installer.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly IPosApiService _apiService;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    public UpdateService(IPosApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// Null unless the server names a version newer than currentVersion; both must parse as
    /// versions such as "1.2.0".
    /// </summary>
    public async Task<AppVersionInfo?> CheckForUpdatesAsync(string currentVersion)
    {
        var info = await _apiService.CheckVersionAsync();
        if (info == null
            || !Version.TryParse(info.Version, out var latest)
            || !Version.TryParse(currentVersion, out var current))
        {
            return null;
        }
        return latest > current ? info : null;
    }

    /// <summary>
    /// Downloads to the temp folder, reporting each new whole percent when the size is known, then
    /// starts the file. Any failure gives false.
    /// </summary>
    public async Task<bool> DownloadAndApplyUpdateAsync(string downloadUrl, IProgress<int>? progress = null)
    {
        try
        {
            var fileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
            var filePath = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? "PosSetup.exe" : fileName);

            using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(filePath);

                var buffer = new byte[81920];
                long received = 0;
                int lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0)
                    {
                        var percent = (int)(received * 100 / total.Value);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Report(percent);
                        }
                    }
                }
            }

            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
