/*
 * Exercises the local cache against a temporary app-data database. Settings fall back to fixed
 * defaults until saved, and bootstrap data reads back as null until saved. Reading back through a
 * fresh or the same cache shows that values persist in the database, not in the instance.
 */
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Tests;

public class LocalCacheServiceTests
{
    [Fact]
    public async Task SettingsAreTheDefaultsWithoutAFileAndTheSavedOnesAfterSaving()
    {
        using var appData = await TempAppData.CreateAsync();
        var cache = new LocalCacheService(appData.Database);

        var defaults = cache.LoadSettings();
        Assert.Equal(("http://localhost:5080", 15, true), (defaults.ServerUrl, defaults.AutoResetInquirySeconds, defaults.AutoPrintReceipt));

        cache.SaveSettings(new PosSettings { ServerUrl = "http://localhost:5090", SchoolSubdomain = "ornekokul", TerminalName = "KASA-2", AutoResetInquirySeconds = 0, AutoPrintReceipt = false });
        // A second cache over the same database reads the settings back, so the values must come
        // from storage, including the zero seconds and the false print flag that differ from the
        // defaults.
        var saved = new LocalCacheService(appData.Database).LoadSettings();
        Assert.Equal(("http://localhost:5090", "ornekokul", "KASA-2", 0, false), (saved.ServerUrl, saved.SchoolSubdomain, saved.TerminalName, saved.AutoResetInquirySeconds, saved.AutoPrintReceipt));
    }

    [Fact]
    public async Task BootstrapIsNullWithoutAFileAndTheSavedDataAfterSaving()
    {
        using var appData = await TempAppData.CreateAsync();
        var cache = new LocalCacheService(appData.Database);
        // An empty database yields null, not an empty object.
        Assert.Null(await cache.LoadBootstrapDataAsync());

        var category = new CategoryModel { Id = Guid.NewGuid(), Name = "İçecek" };
        await cache.SaveBootstrapDataAsync(new BootstrapData { SchoolSubdomain = "ornekokul", Categories = { category }, Products = { new ProductModel { Id = Guid.NewGuid(), CategoryId = category.Id, Name = "Su 500 ml", Price = 10m } } });

        var loaded = await cache.LoadBootstrapDataAsync();
        Assert.Equal("ornekokul", loaded!.SchoolSubdomain);
        Assert.Equal(category.Id, Assert.Single(loaded.Categories).Id);
        Assert.Equal((category.Id, "Su 500 ml", 10m), (loaded.Products[0].CategoryId, loaded.Products[0].Name, loaded.Products[0].Price));
    }
}
