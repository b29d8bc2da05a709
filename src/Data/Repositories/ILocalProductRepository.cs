/*
 * Contract for locally stored categories and products: filtered queries, barcode lookup, bulk
 * upserts and marking deletions by id.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Data.Repositories;

public interface ILocalProductRepository
{
    Task<List<CategoryModel>> GetCategoriesAsync();
    
    Task<List<ProductModel>> GetProductsAsync(Guid? categoryId = null, string? search = null);
    
    Task<ProductModel?> GetProductByBarcodeAsync(string barcode);

    Task UpsertCategoriesAsync(IEnumerable<CategoryModel> categories);
    
    Task UpsertProductsAsync(IEnumerable<ProductModel> products);
    
    Task MarkDeletedProductsAsync(IEnumerable<Guid> deletedIds);
    
    Task MarkDeletedCategoriesAsync(IEnumerable<Guid> deletedIds);
    
    /// <summary>
    /// Takes a signed change to stock rather than a new absolute level.
    /// </summary>
    Task AdjustStockLocallyAsync(Guid productId, int deltaQuantity);
}
