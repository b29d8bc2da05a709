/*
 * Contract for caching bootstrap data asynchronously and loading and saving POS settings
 * synchronously.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface ILocalCacheService
{
    Task SaveBootstrapDataAsync(BootstrapData data);
    
    Task<BootstrapData?> LoadBootstrapDataAsync();
    
    PosSettings LoadSettings();
    
    void SaveSettings(PosSettings settings);
}
