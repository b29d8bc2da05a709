/*
 * Reads and upserts one last-sync timestamp string per sync key in SQLite, opening a fresh
 * connection from the injected database on each call.
 */
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace MitaRix.DesktopPos.Data.Repositories;

/// <summary>
/// SQLite üzerinde SyncMetadata tablosunu yöneten repository.
/// Her sync tipi için son senkronizasyon zamanını saklar.
/// </summary>
public class SyncMetadataRepository : ISyncMetadataRepository
{
    private readonly ILocalDatabase _database;

    public SyncMetadataRepository(ILocalDatabase database)
    {
        _database = database;
    }

    public async Task<string?> GetLastSyncUtcAsync(string syncKey)
    {
        using var conn = _database.CreateConnection();

        const string sql = """
SELECT LastSyncUtc FROM SyncMetadata WHERE SyncKey = @Key;
""";

        // Yields null when no row matches the key, e.g. before the first sync.
        return await conn.QueryFirstOrDefaultAsync<string?>(sql, new { Key = syncKey });
    }

    public async Task SetLastSyncUtcAsync(string syncKey, string timestampUtc)
    {
        using var conn = _database.CreateConnection();

        // ON CONFLICT needs SyncKey to be unique or the primary key; an existing row keeps its key
        // and gets only the new timestamp.
        const string sql = """
            INSERT INTO SyncMetadata (SyncKey, LastSyncUtc)
            VALUES (@Key, @Time)
            ON CONFLICT(SyncKey) DO UPDATE SET LastSyncUtc = excluded.LastSyncUtc;
            """;

        // The timestamp is stored as given, without parsing or validation.
        await conn.ExecuteAsync(sql, new { Key = syncKey, Time = timestampUtc });
    }
}
