/*
 * Tests the local product catalogue: lookup by barcode or stock code, filtering by category and
 * text, soft deletion, and local stock changes. Each test starts from a fresh database seeded by
 * the same helper with two categories and three products. Their barcodes, stock codes and prices
 * all differ, so each lookup can match only one product.
 */
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Tests;

public class LocalProductRepositoryTests
{
    /// <summary>
    /// These static fixtures keep fixed ids for the whole class, and each test seeds them into its
    /// own temporary database.
    /// </summary>
    private static readonly CategoryModel Food = new() { Id = Guid.NewGuid(), Name = "Yiyecek" };
    private static readonly CategoryModel Drinks = new() { Id = Guid.NewGuid(), Name = "İçecek" };
    private static readonly ProductModel Toast = new() { Id = Guid.NewGuid(), CategoryId = Food.Id, CategoryName = Food.Name, Name = "Kaşarlı Tost", Price = 35m, Barcode = "8690000000011", StockCode = "TST-01", StockQuantity = 40, TrackStock = true };
    private static readonly ProductModel Water = new() { Id = Guid.NewGuid(), CategoryId = Drinks.Id, CategoryName = Drinks.Name, Name = "Su 500 ml", Price = 12.25m, Barcode = "8690000000035", StockCode = "SU-500", StockQuantity = 120, TrackStock = true };
    private static readonly ProductModel Cola = new() { Id = Guid.NewGuid(), CategoryId = Drinks.Id, CategoryName = Drinks.Name, Name = "Kola 330 ml", Price = 30m, Barcode = "8690000000042", StockCode = "KOL-330", StockQuantity = 24, TrackStock = true };

    private static async Task<LocalProductRepository> CatalogueAsync(TempAppData appData)
    {
        var repo = new LocalProductRepository(appData.Database);
        await repo.UpsertCategoriesAsync(new[] { Food, Drinks });
        await repo.UpsertProductsAsync(new[] { Toast, Water, Cola });
        return repo;
    }

    [Fact]
    public async Task ProductIsFoundByBarcodeAndByStockCode()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = await CatalogueAsync(appData);

        // The padded query expects the lookup to trim its input. The same method also matches a
        // stock code, and an unknown code returns null.
        var byBarcode = await repo.GetProductByBarcodeAsync(" 8690000000011 ");
        Assert.Equal((Toast.Id, Food.Id, 35m, 40, true), (byBarcode!.Id, byBarcode.CategoryId, byBarcode.Price, byBarcode.StockQuantity, byBarcode.TrackStock));
        Assert.Equal(Water.Id, (await repo.GetProductByBarcodeAsync("SU-500"))!.Id);
        Assert.Null(await repo.GetProductByBarcodeAsync("0000"));
    }

    [Fact]
    public async Task ProductsAreFilteredByCategoryAndBySearchText()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = await CatalogueAsync(appData);

        // Within a category, products come back ordered by name, so Kola comes before Su even
        // though the water was inserted first.
        Assert.Equal(new[] { ("Kola 330 ml", 30m), ("Su 500 ml", 12.25m) }, (await repo.GetProductsAsync(Drinks.Id)).Select(p => (p.Name, p.Price)));
        // Lowercase kol must find the cola, whether through its name or its stock code KOL-330,
        // and must not match the water.
        Assert.Equal(new[] { Cola.Id }, (await repo.GetProductsAsync(Drinks.Id, "kol")).Select(p => p.Id));
        Assert.Equal(new[] { Toast.Id }, (await repo.GetProductsAsync(null, "TST")).Select(p => p.Id));
        // Guid.Empty acts as no category filter, so all three products come back.
        Assert.Equal(3, (await repo.GetProductsAsync(Guid.Empty)).Count);
    }

    [Fact]
    public async Task DeletedProductIsHiddenUntilUpsertedAgain()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = await CatalogueAsync(appData);

        // Marked products disappear both from listing and from code lookup, and upserting the same
        // product afterwards must make it listed again.
        await repo.MarkDeletedProductsAsync(new[] { Cola.Id });
        Assert.DoesNotContain(Cola.Id, (await repo.GetProductsAsync()).Select(p => p.Id));
        Assert.Null(await repo.GetProductByBarcodeAsync("KOL-330"));

        await repo.UpsertProductsAsync(new[] { Cola });
        Assert.Contains(Cola.Id, (await repo.GetProductsAsync()).Select(p => p.Id));
    }

    [Fact]
    public async Task LocalStockAdjustmentMovesStockBothWays()
    {
        using var appData = await TempAppData.CreateAsync();
        var repo = await CatalogueAsync(appData);

        // The delta is added to the stock: 40 - 3 = 37, then 37 + 5 = 42.
        await repo.AdjustStockLocallyAsync(Toast.Id, -3);
        Assert.Equal(37, (await repo.GetProductByBarcodeAsync("TST-01"))!.StockQuantity);
        await repo.AdjustStockLocallyAsync(Toast.Id, 5);
        Assert.Equal(42, (await repo.GetProductByBarcodeAsync("TST-01"))!.StockQuantity);
    }
}
