/*
 * Sync engine contract: syncing flag and pending count with change events, catalog and student
 * update events, manual sync, start, stop.
 */
namespace MitaRix.DesktopPos.Synchronization;

public interface ISyncEngine
{
    bool IsSyncing { get; }
    
    int PendingCount { get; }

    event Action<bool> SyncStateChanged;
    
    event Action<int> PendingCountChanged;
    
    event Action CatalogUpdated;
    
    event Action StudentsUpdated;

    Task<bool> SyncNowAsync();
    
    Task<int> RefreshPendingCountAsync();
    
    void Start();
    
    void Stop();
}
