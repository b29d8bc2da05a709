/*
 * Contract for a local SQLite database: path, connections, setup and clearing school data.
 */
using Microsoft.Data.Sqlite;

namespace MitaRix.DesktopPos.Data;

public interface ILocalDatabase
{
    SqliteConnection CreateConnection();

    string DatabasePath { get; }

    Task InitializeAsync();

    Task ClearSchoolDataAsync();
}
