using System.Windows;
using MitaRix.DesktopPos.Services;
using MitaRix.DesktopPos.ViewModels;

namespace MitaRix.DesktopPos;

public partial class MainWindow : Window
{
    /// <summary>
    /// The barcode scanner types like a keyboard, so the window's preview key and text events go
    /// to the scan service before the focused control sees them.
    /// </summary>
    public MainWindow(MainViewModel viewModel, IHardwareScanService scanService)
    {
        InitializeComponent();
        DataContext = viewModel;
        PreviewKeyDown += (_, e) => scanService.HandlePreviewKeyDown(e);
        PreviewTextInput += (_, e) => scanService.HandlePreviewTextInput(e);
    }
}
