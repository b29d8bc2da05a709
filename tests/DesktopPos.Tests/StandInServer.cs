using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Tests;

/// <summary>
/// The central server's stand-in (stubs/PosServer), started in this process on a free loopback
/// port with a fresh state from its seed data. Settings points the program's classes at it.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    public static readonly Guid MehmetId = Guid.Parse("9d3f5e4a-0003-4c00-9000-000000000002");

    private readonly WebApplication _app;

    public PosSettings Settings { get; }

    private StandInServer(WebApplication app)
    {
        _app = app;
        Settings = new PosSettings { ServerUrl = app.Urls.First(), TerminalName = "KASA-TEST" };
    }

    public static async Task<StandInServer> StartAsync()
    {
        var app = PosServer.PosServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return new StandInServer(app);
    }

    /// <summary>
    /// A loopback address where nothing listens.
    /// </summary>
    public static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 10_000; waited += 50)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
