/*
 * Startable, stoppable card reader contract raising CardDetected with a string.
 */
namespace MitaRix.DesktopPos.Services;

public interface IPcscReaderService : IDisposable
{
    event Action<string> CardDetected;
    
    void Start();
    
    void Stop();
}
