/*
 * Connectivity watcher contract: online flag, change event, on-demand check, start and stop.
 */
namespace MitaRix.DesktopPos.Synchronization;

public interface INetworkWatcher
{
    bool IsOnline { get; }
    
    event Action<bool> ConnectivityChanged;
    
    Task<bool> CheckConnectivityNowAsync();
    
    void Start();
    
    void Stop();
}
