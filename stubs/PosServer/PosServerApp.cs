// Stand-in for the central server (see README): the /api/pos/ calls that shared/api.md lists as
// served, and no other.
namespace PosServer;

public static class PosServerApp
{
    /// <summary>
    /// Builds the server with a fresh state from seed.json beside the program. It listens on
    /// http://localhost:5080 unless --urls names other addresses.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");

        var app = builder.Build();
        var state = ServerState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        var api = app.MapGroup("/api/pos");
        api.MapGet("/version", () => state.Version);
        api.MapGet("/inquiry", (string? query, Guid? subjectId) => state.Inquiry(query ?? "", subjectId));
        api.MapGet("/customers/search", (string? query) => state.Search(query ?? ""));
        api.MapPost("/topup", (TopUpBody body) => state.TopUp(body));
        api.MapPost("/deduct", (DeductBody body) => state.Deduct(body));
        api.MapPost("/sync/push", (PushBody body) => state.Push(body));
        api.MapGet("/sync/pull", (string? lastSyncUtc) => state.Pull(lastSyncUtc));
        api.MapPost("/sale/refund", (RefundBody body) => state.Refund(body));
        return app;
    }
}
