using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Synchronization;

/// <summary>
/// Online while the server at ServerUrl gives any HTTP answer within a few seconds. Polls on a
/// thread-pool timer and raises ConnectivityChanged only when the state changes, so handlers run
/// off the UI thread.
/// </summary>
public class NetworkWatcher : INetworkWatcher
{
    private readonly PosSettings _settings;
    private readonly TimeSpan _checkInterval;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(3) };
    private Timer? _timer;
    private bool _isChecking;
    private bool _isOnline;

    public event Action<bool>? ConnectivityChanged;

    public bool IsOnline => _isOnline;

    /// <summary>
    /// The settings are read on every check, so a changed ServerUrl is watched from the next one.
    /// </summary>
    public NetworkWatcher(PosSettings settings, TimeSpan? checkInterval = null)
    {
        _settings = settings;
        _checkInterval = checkInterval ?? TimeSpan.FromSeconds(10);
    }

    public void Start()
    {
        _timer?.Dispose();
        _timer = new Timer(async _ => await CheckConnectivityNowAsync(), null, TimeSpan.Zero, _checkInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public async Task<bool> CheckConnectivityNowAsync()
    {
        // A tick that lands while the previous check still waits is skipped.
        if (_isChecking) return _isOnline;

        try
        {
            _isChecking = true;
            bool online;
            try
            {
                // Any status code, even an error, means the server is reachable.
                using var response = await _httpClient.GetAsync(_settings.ServerUrl, HttpCompletionOption.ResponseHeadersRead);
                online = true;
            }
            catch
            {
                online = false;
            }

            if (online != _isOnline)
            {
                _isOnline = online;
                ConnectivityChanged?.Invoke(online);
            }
            return online;
        }
        finally
        {
            _isChecking = false;
        }
    }
}
