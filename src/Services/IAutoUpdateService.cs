/*
 * Contract for startable, stoppable update checks that raise an event with version info.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface IAutoUpdateService : IDisposable
{
    event Action<AppVersionInfo> UpdateAvailableDetected;
    
    void Start();
    
    void Stop();
    
    Task CheckNowAsync();
}
