/*
 * Contract storing a last-sync UTC timestamp string per sync key.
 */
namespace MitaRix.DesktopPos.Data.Repositories;

public interface ISyncMetadataRepository
{
    Task<string?> GetLastSyncUtcAsync(string syncKey);
    
    Task SetLastSyncUtcAsync(string syncKey, string timestampUtc);
}
