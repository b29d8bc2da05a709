/*
 * Polls the update service on a timer and raises UpdateAvailableDetected whenever a check returns
 * version info. Start schedules the first check 8 seconds after the call, then one every check
 * interval. CheckNowAsync can also be called directly and uses the same _isChecking flag, so a
 * check that begins while another is running returns at once. Check errors are swallowed, and
 * after Dispose neither Start nor a check does anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services
{
    public class AutoUpdateService : IAutoUpdateService
    {
        private readonly IUpdateService _updateService;
        private readonly string _currentVersion;
        private readonly TimeSpan _checkInterval;
        private Timer? _timer;
        private bool _isChecking;
        private bool _disposed;

        public event Action<AppVersionInfo>? UpdateAvailableDetected;

        public AutoUpdateService(IUpdateService updateService, string currentVersion, TimeSpan? checkInterval = null)
        {
            _updateService = updateService;
            _currentVersion = currentVersion;
            // With no interval given, checks repeat every 5 minutes.
            _checkInterval = checkInterval ?? TimeSpan.FromMinutes(5);
        }

        public void Start()
        {
            if (_disposed) return;

            _timer = new Timer(
                async _ => await CheckNowAsync(),
                null,
                TimeSpan.FromSeconds(8), // wait 8 seconds after startup to check
                _checkInterval);
        }

        public void Stop()
        {
            // This halts further callbacks but keeps the timer object; only Dispose releases it.
            _timer?.Change(Timeout.Infinite, 0);
        }

        public async Task CheckNowAsync()
        {
            if (_isChecking || _disposed) return;

            try
            {
                _isChecking = true;
                var info = await _updateService.CheckForUpdatesAsync(_currentVersion);
                if (info != null)
                {
                    // A null result means there is nothing newer, so subscribers hear only about
                    // real updates.
                    UpdateAvailableDetected?.Invoke(info);
                }
            }
            catch
            {
                // Silently ignore network issues
            }
            finally
            {
                // The flag is reset in finally, so a failed check does not block later ones.
                _isChecking = false;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _timer?.Dispose();
        }
    }
}
