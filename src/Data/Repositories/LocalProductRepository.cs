/*
 * Reads and writes the local catalogue of products and categories in SQLite through Dapper. Each
 * call opens its own connection from the injected database and disposes it when done. Reads return
 * only rows that are not soft-deleted, and for products only active ones. Upserts write a whole
 * batch inside one transaction keyed by Id, and the MarkDeleted methods set a flag instead of
 * removing rows. Guids are always written as strings, so every Id comparison is a text comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Data.Repositories
{
    /// <summary>
    /// ILocalProductRepository'nin SQLite + Dapper ile implement edilmiş versiyonu.
    /// </summary>
    public class LocalProductRepository : ILocalProductRepository
    {
        /// <summary>
        /// Only used to create connections, so no connection or transaction state is shared between
        /// calls.
        /// </summary>
        private readonly ILocalDatabase _database;

        public LocalProductRepository(ILocalDatabase database)
        {
            _database = database;
        }

        public async Task<List<CategoryModel>> GetCategoriesAsync()
        {
            using var conn = _database.CreateConnection();
            const string sql = "SELECT Id, Name FROM Categories WHERE IsDeleted = 0 ORDER BY Name;";
            var result = await conn.QueryAsync<CategoryModel>(sql);
            return result.ToList();
        }

        public async Task<List<ProductModel>> GetProductsAsync(Guid? categoryId = null, string? search = null)
        {
            using var conn = _database.CreateConnection();
            
            var sql = "SELECT Id, CategoryId, CategoryName, Name, Price, Barcode, StockCode, ImageUrl, StockQuantity, CriticalStockThreshold, TrackStock FROM Products WHERE IsActive = 1 AND IsDeleted = 0";
            var parameters = new DynamicParameters();

            // Guid.Empty counts as no filter, so passing it returns products from every category.
            if (categoryId.HasValue && categoryId.Value != Guid.Empty)
            {
                sql += " AND CategoryId = @CategoryId";
                // Ids are stored as text, so the filter value is passed as the Guid string.
                parameters.Add("@CategoryId", categoryId.Value.ToString());
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The same parameter is matched against three columns, so one search box finds a
                // product by name, barcode or stock code.
                sql += " AND (Name LIKE @Search OR Barcode LIKE @Search OR StockCode LIKE @Search)";
                // The term is trimmed and wrapped in wildcards. For example, " 123 " becomes
                // "%123%" and matches barcode "8690123". A null or whitespace-only search adds no
                // filter.
                parameters.Add("@Search", $"%{search.Trim()}%");
            }

            // Added last because the optional filters must come before ORDER BY.
            sql += " ORDER BY Name;";

            var result = await conn.QueryAsync<ProductModel>(sql, parameters);
            return result.ToList();
        }

        public async Task<ProductModel?> GetProductByBarcodeAsync(string barcode)
        {
            using var conn = _database.CreateConnection();
            // The code may be either a barcode or a stock code. LIMIT 1 returns a single row even
            // if several match, and null comes back when none match.
            const string sql = "SELECT Id, CategoryId, CategoryName, Name, Price, Barcode, StockCode, ImageUrl, StockQuantity, CriticalStockThreshold, TrackStock FROM Products WHERE (Barcode = @Code OR StockCode = @Code) AND IsActive = 1 AND IsDeleted = 0 LIMIT 1;";
            return await conn.QueryFirstOrDefaultAsync<ProductModel>(sql, new { Code = barcode.Trim() });
        }

        public async Task UpsertCategoriesAsync(IEnumerable<CategoryModel> categories)
        {
            using var conn = _database.CreateConnection();
            // If any insert throws, Commit is never reached, so the batch is not saved.
            using var tx = conn.BeginTransaction();

            // An existing Id has its name and timestamp updated and IsDeleted cleared, so
            // re-sending a soft-deleted category brings it back.
            const string sql = @"
            INSERT INTO Categories (Id, Name, UpdatedAtUtc, IsDeleted)
            VALUES (@Id, @Name, @UpdatedAtUtc, 0)
            ON CONFLICT(Id) DO UPDATE SET
                Name = excluded.Name,
                UpdatedAtUtc = excluded.UpdatedAtUtc,
                IsDeleted = 0;";

            // One round-trip formatted UTC timestamp is shared by every row in the batch.
            var now = DateTime.UtcNow.ToString("O");
            foreach (var c in categories)
            {
                await conn.ExecuteAsync(sql, new { Id = c.Id.ToString(), c.Name, UpdatedAtUtc = now }, transaction: tx);
            }

            tx.Commit();
        }


        public async Task UpsertProductsAsync(IEnumerable<ProductModel> products)
        {
            using var conn = _database.CreateConnection();
            using var tx = conn.BeginTransaction();

            // On conflict every column is overwritten and IsActive and IsDeleted are forced to 1
            // and 0, so the incoming data fully replaces the stored row.
            const string sql = @"
            INSERT INTO Products (Id, CategoryId, CategoryName, Name, Price, Barcode, StockCode, ImageUrl, StockQuantity, CriticalStockThreshold, TrackStock, IsActive, UpdatedAtUtc, IsDeleted)
            VALUES (@Id, @CategoryId, @CategoryName, @Name, @Price, @Barcode, @StockCode, @ImageUrl, @StockQuantity, @CriticalStockThreshold, @TrackStock, 1, @UpdatedAtUtc, 0)
            ON CONFLICT(Id) DO UPDATE SET
                CategoryId = excluded.CategoryId,
                CategoryName = excluded.CategoryName,
                Name = excluded.Name,
                Price = excluded.Price,
                Barcode = excluded.Barcode,
                StockCode = excluded.StockCode,
                ImageUrl = excluded.ImageUrl,
                StockQuantity = excluded.StockQuantity,
                CriticalStockThreshold = excluded.CriticalStockThreshold,
                TrackStock = excluded.TrackStock,
                IsActive = 1,
                UpdatedAtUtc = excluded.UpdatedAtUtc,
                IsDeleted = 0;";

            var now = DateTime.UtcNow.ToString("O");
            foreach (var p in products)
            {
                await conn.ExecuteAsync(sql, new
                {
                    Id = p.Id.ToString(),
                    CategoryId = p.CategoryId.ToString(),
                    CategoryName = p.CategoryName,
                    p.Name, p.Price, p.Barcode, p.StockCode, p.ImageUrl, p.StockQuantity, p.CriticalStockThreshold, 
                    TrackStock = p.TrackStock ? 1 : 0,
                    UpdatedAtUtc = now
                }, transaction: tx);
            }

            tx.Commit();
        }

        public async Task MarkDeletedProductsAsync(IEnumerable<Guid> deletedIds)
        {
            using var conn = _database.CreateConnection();
            // This runs without a transaction, so each update commits on its own. An Id with no
            // row changes nothing.
            const string sql = "UPDATE Products SET IsDeleted = 1, UpdatedAtUtc = @Now WHERE Id = @Id;";
            var now = DateTime.UtcNow.ToString("O");
            foreach (var id in deletedIds)
            {
                await conn.ExecuteAsync(sql, new { Id = id.ToString(), Now = now });
            }
        }

        public async Task MarkDeletedCategoriesAsync(IEnumerable<Guid> deletedIds)
        {
            using var conn = _database.CreateConnection();
            const string sql = "UPDATE Categories SET IsDeleted = 1, UpdatedAtUtc = @Now WHERE Id = @Id;";
            var now = DateTime.UtcNow.ToString("O");
            foreach (var id in deletedIds)
            {
                await conn.ExecuteAsync(sql, new { Id = id.ToString(), Now = now });
            }
        }
        public async Task AdjustStockLocallyAsync(Guid productId, int deltaQuantity)
        {
            using var conn = _database.CreateConnection();
            // The delta is applied in SQL to the stored value. For example, 10 with -3 gives 7.
            // UpdatedAtUtc is left unchanged, and an unknown Id updates no row.
            const string sql = "UPDATE Products SET StockQuantity = StockQuantity + @Delta WHERE Id = @Id;";
            await conn.ExecuteAsync(sql, new { Id = productId.ToString(), Delta = deltaQuantity });
        }
    }
}
