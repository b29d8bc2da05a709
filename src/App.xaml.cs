/*
 * Wires the whole till together at startup: the settings and the offline database come first, then
 * the repositories, the network, API, sync, printer and scan services, and the view models that
 * use them. Several of these parts share one PosSettings object loaded before anything else. The
 * window is shown before the background parts start, and OnExit stops them in the reverse order.
 * When the user accepts an update offer and the update is applied, the program ends.
 */
using System.Reflection;
using System.Windows;
using MitaRix.DesktopPos.Data;
using MitaRix.DesktopPos.Data.Repositories;
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;
using MitaRix.DesktopPos.Synchronization;
using MitaRix.DesktopPos.ViewModels;

namespace MitaRix.DesktopPos;

/// <summary>
/// Composition root: builds the services, the view models and the main window, starts the
/// background parts and stops them on exit.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in fields so OnExit can stop them; each stays null if startup failed before reaching
    /// it, hence the null checks there.
    /// </summary>
    private NetworkWatcher? _networkWatcher;
    private SyncEngine? _syncEngine;
    private HardwareScanService? _scanService;
    private AutoUpdateService? _autoUpdateService;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var database = new LocalDatabase();
        var cacheService = new LocalCacheService(database);
        // Loading the settings needs only the folder of the database file, so it can run before
        // the schema is created.
        var settings = cacheService.LoadSettings();
        // The schema must exist before any repository queries the file.
        await database.InitializeAsync();

        var productRepo = new LocalProductRepository(database);
        var studentRepo = new LocalStudentRepository(database);
        var outboxRepo = new OutboxRepository(database);
        var syncMetadataRepo = new SyncMetadataRepository(database);

        _networkWatcher = new NetworkWatcher(settings);
        var apiService = new PosApiService(settings);
        _syncEngine = new SyncEngine(productRepo, studentRepo, outboxRepo, syncMetadataRepo, _networkWatcher, settings);
        var printerService = new ReceiptPrinterService();
        _scanService = new HardwareScanService(productRepo, studentRepo, apiService, _networkWatcher);

        var updateService = new UpdateService(apiService);
        // An assembly without a version number is treated as 1.0.0.0.
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
        _autoUpdateService = new AutoUpdateService(updateService, currentVersion);
        // Dispatcher.InvokeAsync runs the offer on the UI thread, where the MessageBox is shown.
        _autoUpdateService.UpdateAvailableDetected += info => Dispatcher.InvokeAsync(() => OfferUpdateAsync(updateService, info));

        var inquiryViewModel = new InquiryViewModel(apiService, studentRepo, _syncEngine, _networkWatcher, settings);
        var topUpViewModel = new TopUpViewModel(apiService, studentRepo, outboxRepo, _syncEngine, _networkWatcher, printerService, settings);
        var mainViewModel = new MainViewModel(inquiryViewModel, topUpViewModel, _networkWatcher, _syncEngine, _scanService);

        MainWindow = new MainWindow(mainViewModel, _scanService);
        MainWindow.Show();

        // Started last, once every subscriber exists; the watcher's timer runs its first check at
        // once.
        _networkWatcher.Start();
        _syncEngine.Start();
        _scanService.Start();
        _autoUpdateService.Start();
    }

    private async Task OfferUpdateAsync(IUpdateService updateService, AppVersionInfo info)
    {
        var answer = MessageBox.Show(
            $"Yeni sürüm bulundu: {info.Version}. Şimdi indirilip kurulsun mu?",
            "Güncelleme",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // A failed download or start gives false, and the program keeps running without a message.
        if (answer != MessageBoxResult.Yes) return;

        if (await updateService.DownloadAndApplyUpdateAsync(info.DownloadUrl))
        {
            // The installer replaces this program, so it must not keep running.
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _autoUpdateService?.Stop();
        _autoUpdateService?.Dispose();
        _scanService?.Stop();
        _scanService?.Dispose();
        _syncEngine?.Stop();
        _networkWatcher?.Stop();
        base.OnExit(e);
    }
}
