/*
 * Hosts the stand-in backend (the online sign-in, database, functions and storage services, and
 * the Google Drive and Dropbox services, that the ALDADOR services call) on Kestrel at a given
 * address, with its in-memory state seeded from the seed folder beside the program. Each area of
 * the backend is one Map in the Areas list.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ALDADOR.Stubs.Backend;

public sealed class BackendServer : IAsyncDisposable
{
    /// <summary>The areas of the backend; adding one is one line here.</summary>
    private static readonly Action<WebApplication, BackendState>[] Areas =
    {
        AuthApi.Map,
        RestApi.Map,
        StorageApi.Map,
        TexturesApi.Map,
        MercadoPagoStandIn.Map,
        FamilyCatalogApi.Map,
        SupportApi.Map,
        GoogleDriveStandIn.Map,
        DropboxStandIn.Map,
    };

    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public BackendState State { get; }

    private BackendServer(WebApplication app, BackendState state, string baseUrl)
    {
        _app = app;
        State = state;
        BaseUrl = baseUrl;
    }

    /// <summary>Starts listening on url (port 0 picks a free port; BaseUrl tells the real one).</summary>
    public static async Task<BackendServer> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var state = new BackendState();
        state.LoadSeed(Path.Combine(AppContext.BaseDirectory, "seed"));
        foreach (var map in Areas) map(app, state);

        await app.StartAsync();
        string baseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
        state.BaseUrl = baseUrl;
        return new BackendServer(app, state, baseUrl);
    }

    /// <summary>Completes when the program is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
