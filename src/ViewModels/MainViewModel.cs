using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;
using MitaRix.DesktopPos.Synchronization;
using MitaRix.DesktopPos.ViewModels.Common;

namespace MitaRix.DesktopPos.ViewModels;

/// <summary>
/// Main window state: the selected tab, the status line and the last scan message. Scanned people
/// go to the TopUp tab while it is shown, else to Inquiry.
/// </summary>
public class MainViewModel : ObservableObject
{
    public InquiryViewModel Inquiry { get; }
    public TopUpViewModel TopUp { get; }

    private PosNavigationTab _selectedTab = PosNavigationTab.Inquiry;
    public PosNavigationTab SelectedTab
    {
        get => _selectedTab;
        set => SetProperty(ref _selectedTab, value);
    }

    private bool _isOnline;
    public bool IsOnline
    {
        get => _isOnline;
        set => SetProperty(ref _isOnline, value);
    }

    private int _pendingCount;
    public int PendingCount
    {
        get => _pendingCount;
        set => SetProperty(ref _pendingCount, value);
    }

    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        set => SetProperty(ref _isSyncing, value);
    }

    private string _scanMessage = string.Empty;
    public string ScanMessage
    {
        get => _scanMessage;
        set => SetProperty(ref _scanMessage, value);
    }

    public MainViewModel(
        InquiryViewModel inquiry,
        TopUpViewModel topUp,
        INetworkWatcher networkWatcher,
        ISyncEngine syncEngine,
        IHardwareScanService scanService)
    {
        Inquiry = inquiry;
        TopUp = topUp;
        _isOnline = networkWatcher.IsOnline;
        _pendingCount = syncEngine.PendingCount;
        _isSyncing = syncEngine.IsSyncing;

        // These events come from timer and reader threads; WPF marshals the change notifications
        // of these plain properties to the UI thread.
        networkWatcher.ConnectivityChanged += online => IsOnline = online;
        syncEngine.PendingCountChanged += count => PendingCount = count;
        syncEngine.SyncStateChanged += syncing => IsSyncing = syncing;

        scanService.CustomerScanned += OnCustomerScanned;
        // This program has no sales screen, so a product scan is only reported.
        scanService.ProductScanned += product => ScanMessage = $"Ürün okundu: {product.Name} ({product.Price:N2} ₺)";
        scanService.UnrecognizedCodeScanned += code => ScanMessage = $"Tanınmayan kod: {code}";
    }

    private void OnCustomerScanned(WalletInquiryModel customer)
    {
        if (SelectedTab == PosNavigationTab.TopUp)
        {
            TopUp.HandleHardwareCustomerScanned(customer);
        }
        else
        {
            SelectedTab = PosNavigationTab.Inquiry;
            Inquiry.HandleHardwareCustomerScanned(customer);
        }
    }
}
