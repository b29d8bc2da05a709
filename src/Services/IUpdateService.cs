/*
 * Contract for checking updates against a version and downloading one with optional progress.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface IUpdateService
{
    Task<AppVersionInfo?> CheckForUpdatesAsync(string currentVersion);
    
    Task<bool> DownloadAndApplyUpdateAsync(string downloadUrl, IProgress<int>? progress = null);
}
