/*
 * Contract for turning WPF preview key and text input, or a raw code string, into product,
 * customer or unrecognized-code events, with Start and Stop controlling it.
 */
using System.Windows.Input;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface IHardwareScanService : IDisposable
{
    event Action<ProductModel> ProductScanned;
    
    event Action<WalletInquiryModel> CustomerScanned;
    
    event Action<string> UnrecognizedCodeScanned;

    void HandlePreviewKeyDown(KeyEventArgs e);
    
    void HandlePreviewTextInput(TextCompositionEventArgs e);
    
    Task ProcessRawCodeAsync(string rawCode);
    
    void Start();
    
    void Stop();
}
