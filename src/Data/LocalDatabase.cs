/*
 * Keeps a local SQLite database file under the user's application-data folder, builds its tables
 * and registers the Dapper type handlers used to read and write its values. The static constructor
 * registers the handlers once per process, before any instance exists. The constructor creates the
 * folder and fixes the path. CreateConnection returns a connection that is already open, and the
 * caller must dispose it. InitializeAsync creates the schema and can run again without harm,
 * because of IF NOT EXISTS and the discarded ALTER errors. ClearSchoolDataAsync empties catalogue,
 * student and sync-time tables but leaves every Outbox table, so unsent sales, top-ups and refunds
 * survive a reset.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace MitaRix.DesktopPos.Data
{
    public class LocalDatabase : ILocalDatabase
    {
        /// <summary>
        /// Set once in the constructor; every connection opens this file, and Microsoft.Data.Sqlite
        /// creates it on first open when absent.
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// Dapper's handler registry is global, so a static constructor registers each handler
        /// once, at the latest when LocalDatabase is first used.
        /// </summary>
        static LocalDatabase()
        {
            Dapper.SqlMapper.AddTypeHandler(new SqliteGuidTypeHandler());
            Dapper.SqlMapper.AddTypeHandler(new SqliteNullableGuidTypeHandler());
            Dapper.SqlMapper.AddTypeHandler(new SqliteDecimalTypeHandler());
        }

        public LocalDatabase()
        {
            // ApplicationData resolves per operating-system user, so each user of the machine gets
            // a separate database.
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MitaRixPos");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            DatabasePath = Path.Combine(appDataPath, "pos_local.db");
        }

        public SqliteConnection CreateConnection()
        {
            // Each call builds a new connection; Microsoft.Data.Sqlite pools the underlying
            // handles, so opening one per operation stays cheap.
            var connectionString = $"Data Source={DatabasePath};";
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        public async Task InitializeAsync()
        {
            using var conn = CreateConnection();

            // WAL mode is stored in the database file and stays for later connections; the
            // synchronous setting applies only to this connection.
            await conn.ExecuteAsync("PRAGMA journal_mode = WAL;");
            await conn.ExecuteAsync("PRAGMA synchronous = NORMAL;");

            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Categories (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                IsDeleted INTEGER DEFAULT 0
            );");

            // Price has NUMERIC affinity, so 12.00 is stored as INTEGER 12 and 12.50 as REAL 12.5,
            // which is why the decimal handler accepts both.
            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Products (
                Id TEXT PRIMARY KEY,
                CategoryId TEXT NOT NULL,
                CategoryName TEXT NOT NULL,
                Name TEXT NOT NULL,
                Price DECIMAL(18,2) NOT NULL,
                Barcode TEXT,
                StockCode TEXT,
                ImageUrl TEXT,
                StockQuantity INTEGER DEFAULT 0,
                CriticalStockThreshold INTEGER DEFAULT 5,
                TrackStock INTEGER DEFAULT 1,
                IsActive INTEGER DEFAULT 1,
                UpdatedAtUtc TEXT NOT NULL,
                IsDeleted INTEGER DEFAULT 0
            );");

            // Mevcut veritabanları için sütun eklemeleri (hata yakalama güvenli)
            try { await conn.ExecuteAsync("ALTER TABLE Products ADD COLUMN StockQuantity INTEGER DEFAULT 0;"); } catch { }
            // Each ALTER runs after the CREATE so the table exists; when the column is already
            // there, the duplicate-column error is discarded, as are any other errors.
            try { await conn.ExecuteAsync("ALTER TABLE Products ADD COLUMN CriticalStockThreshold INTEGER DEFAULT 5;"); } catch { }
            try { await conn.ExecuteAsync("ALTER TABLE Products ADD COLUMN TrackStock INTEGER DEFAULT 1;"); } catch { }

            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Students (
                Id TEXT PRIMARY KEY,
                SubjectType TEXT DEFAULT 'Student',
                TypeLabel TEXT DEFAULT 'Öğrenci',
                SchoolNumber INTEGER NOT NULL,
                NfcCardUid TEXT,
                FullName TEXT NOT NULL,
                ClassName TEXT,
                CachedBalance DECIMAL(18,2) NOT NULL,
                DailySpendingLimit DECIMAL(18,2),
                TodaySpentLocally DECIMAL(18,2) DEFAULT 0,
                UpdatedAtUtc TEXT NOT NULL
            );");

            // Same pattern for Students tables created before these two columns existed; their
            // rows get the column defaults.
            try { await conn.ExecuteAsync("ALTER TABLE Students ADD COLUMN SubjectType TEXT DEFAULT 'Student';"); } catch { }
            try { await conn.ExecuteAsync("ALTER TABLE Students ADD COLUMN TypeLabel TEXT DEFAULT 'Öğrenci';"); } catch { }

            // Rows are linked to students and products only by stored ids, with no foreign keys,
            // and carry a copy of the product name.
            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS ProductRestrictions (
                Id TEXT PRIMARY KEY,
                StudentId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                ProductName TEXT NOT NULL
            );");

            // The idempotency key is the primary key, so inserting the same sale twice fails
            // instead of queuing a duplicate; SyncStatus and SyncAttempts start at 0.
            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS OutboxSales (
                IdempotencyKey TEXT PRIMARY KEY,
                ReceiptNo TEXT NOT NULL,
                StudentId TEXT,
                CardUid TEXT,
                PaymentType TEXT NOT NULL,
                TotalAmount DECIMAL(18,2) NOT NULL,
                CashGiven DECIMAL(18,2) DEFAULT 0,
                ChangeAmount DECIMAL(18,2) DEFAULT 0,
                SoldAtUtc TEXT NOT NULL,
                SyncStatus INTEGER DEFAULT 0,
                SyncAttempts INTEGER DEFAULT 0,
                LastErrorMessage TEXT,
                SyncedAtUtc TEXT
            );");

            // Items are tied to their sale by SaleIdempotencyKey alone; nothing in the schema
            // removes them along with the sale.
            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS OutboxSaleItems (
                Id TEXT PRIMARY KEY,
                SaleIdempotencyKey TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                ProductName TEXT NOT NULL,
                UnitPrice DECIMAL(18,2) NOT NULL,
                Quantity INTEGER NOT NULL,
                LineTotal DECIMAL(18,2) NOT NULL
            );");

            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS OutboxTopUps (
                IdempotencyKey TEXT PRIMARY KEY,
                ReceiptNo TEXT NOT NULL,
                StudentId TEXT NOT NULL,
                CardUid TEXT,
                Amount DECIMAL(18,2) NOT NULL,
                PaymentMethod TEXT NOT NULL,
                Note TEXT,
                CreatedAtUtc TEXT NOT NULL,
                SyncStatus INTEGER DEFAULT 0,
                SyncAttempts INTEGER DEFAULT 0,
                LastErrorMessage TEXT,
                SyncedAtUtc TEXT
            );");

            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS OutboxRefunds (
                IdempotencyKey TEXT PRIMARY KEY,
                SaleId TEXT NOT NULL,
                ReceiptNo TEXT NOT NULL,
                StudentId TEXT,
                RefundedAmount DECIMAL(18,2) NOT NULL,
                PaymentType TEXT NOT NULL,
                CashierUserName TEXT,
                Reason TEXT,
                CreatedAtUtc TEXT NOT NULL,
                SyncStatus INTEGER DEFAULT 0,
                SyncAttempts INTEGER DEFAULT 0,
                LastErrorMessage TEXT,
                SyncedAtUtc TEXT
            );");

            // Holds one last-sync timestamp per sync key, stored as text.
            await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS SyncMetadata (
                SyncKey TEXT PRIMARY KEY,
                LastSyncUtc TEXT NOT NULL
            );");
        }

        /// <summary>
        /// Microsoft.Data.Sqlite runs every statement in the command text, in order; no transaction
        /// wraps them, so a failure partway leaves earlier tables already emptied.
        /// </summary>
        public async Task ClearSchoolDataAsync()
        {
            using var conn = CreateConnection();
            await conn.ExecuteAsync(@"
            DELETE FROM Products;
            DELETE FROM Categories;
            DELETE FROM ProductRestrictions;
            DELETE FROM Students;
            DELETE FROM SyncMetadata;");
        }
    }

    /// <summary>
    /// Writes a Guid in its standard hyphenated string form, matching the TEXT Id columns, and
    /// writes DBNull when there is no value.
    /// </summary>
    public class SqliteNullableGuidTypeHandler : Dapper.SqlMapper.TypeHandler<Guid?>
    {
        public override void SetValue(System.Data.IDbDataParameter parameter, Guid? value)
        {
            parameter.Value = value.HasValue ? value.Value.ToString() : DBNull.Value;
        }

        /// <summary>
        /// Tried in order: null or DBNull, then a parsable string, then raw bytes, which must be 16
        /// long or the Guid constructor throws. An unparsable string such as "abc" falls through
        /// and returns null rather than throwing.
        /// </summary>
        public override Guid? Parse(object? value)
        {
            if (value == null || value is DBNull) return null;
            if (value is string s && Guid.TryParse(s, out var g)) return g;
            if (value is byte[] b) return new Guid(b);
            if (value is Guid guid) return guid;
            return null;
        }
    }

    public class SqliteDecimalTypeHandler : Dapper.SqlMapper.TypeHandler<decimal>
    {
        public override void SetValue(System.Data.IDbDataParameter parameter, decimal value)
        {
            // The decimal is passed unchanged, and the provider picks how to bind it.
            parameter.Value = value;
        }

        /// <summary>
        /// A DECIMAL column keeps whole values as INTEGER and the others as REAL, so rows of one
        /// query can differ in storage class; each value is converted on its own.
        /// </summary>
        public override decimal Parse(object? value)
        {
            // Invariant culture means a text value like "12.5" is read with a dot under any
            // machine culture, such as Turkish, where the comma is the decimal separator; a long
            // 12 becomes 12m and a null becomes 0.
            return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
