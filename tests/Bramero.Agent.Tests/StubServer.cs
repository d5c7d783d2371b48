using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Bramero.Agent.Client;
using Bramero.Agent.Core;
using Bramero.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Bramero.Agent.Tests;

/// <summary>The server stand-in on a free loopback port of this test process, one for all the tests that use it;
/// its certificate is trusted through this user's .NET root store while it runs.</summary>
[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;

public sealed class StubServer : IDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _cert;

    public StubServer()
    {
        // Binding port 0 obtains a free loopback port; it is released so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = new Uri($"https://localhost:{port}");
        var pem = Path.Combine(Dir(), "localhost.pem");
        _app = BrameroServerStub.Build(["--urls", Url.ToString(), "--cert", pem, "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        // The server has written its PEM by the time it has started, so it is read after
        // StartAsync.
        _cert = X509Certificate2.CreateFromPem(File.ReadAllText(pem));
        // Trusting the certificate in the current user's root store lets every HttpClient here
        // validate localhost over HTTPS.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_cert);
    }

    public Uri Url { get; }
    /// <summary>
    /// One HttpClient serves every agent and every operator call.
    /// </summary>
    public HttpClient Http { get; } = new();

    public static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bramero-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A POST to the stand-in's operator side.</summary>
    public async Task<JsonElement> Operator(string path, object? body = null)
    {
        // A null body is sent as an empty JSON object.
        using var response = await Http.PostAsJsonAsync(new Uri(Url, path), body ?? new { });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A GET of the stand-in's operator side.</summary>
    public async Task<JsonElement[]> List(string path) => (await Http.GetFromJsonAsync<JsonElement[]>(new Uri(Url, path)))!;

    public async Task<string> Code() => (await Operator("/stub/codes")).GetProperty("code").GetString()!;

    /// <summary>An agent as a program joins it: the client over a real HttpClient, the file state store.</summary>
    public (AgentService Service, BrameroAgentClient Client, IKeyStore Keys, IStateStore State) Agent()
    {
        var client = new BrameroAgentClient(Http, Url);
        // Keys stay in memory while state goes to a file in a fresh directory per agent.
        var keys = new InMemoryKeyStore();
        var state = new FileStateStore(Path.Combine(Dir(), "state.json"));
        return (new AgentService(client, keys, state, new RedactingLog((_, _) => { }), "1.0.0"), client, keys, state);
    }

    public void Dispose()
    {
        // Removes the certificate from the root store so it is not trusted after the server stops.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_cert);
        _app.StopAsync().GetAwaiter().GetResult();
    }
}
