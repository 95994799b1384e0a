/*
 * Starts the API as a separate dotnet process on a free loopback port, once for the whole test
 * collection. It waits until the server answers, then kills the process and its children at the
 * end. GerenteAsync gives each test a client already logged in as the manager.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Lanbedex.Desktop.Services;
using Xunit;

namespace Lanbedex.Tests;

/// <summary>Arranca el stand-in del API en un puerto libre de loopback para toda la corrida.</summary>
public sealed class ServidorApi : IAsyncLifetime
{
    private Process? _proceso;
    public string Url { get; } = $"http://127.0.0.1:{PuertoLibre()}";

    public static int PuertoLibre()
    {
        // Port 0 lets the operating system pick a free port. The port is read and the listener
        // stopped so the server process can bind to it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public async Task InitializeAsync()
    {
        // The path of the server DLL comes from the test assembly's metadata entry with that key.
        // Single throws if the entry is missing or repeated.
        var dll = typeof(ServidorApi).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "StandInApi").Value!;
        _proceso = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url]) { UseShellExecute = false });
        var api = new ApiClient(Url);
        // Polls at most 100 times, 200 ms apart, which is about 20 seconds.
        for (var i = 0; i < 100 && !await api.HayServidorAsync(); i++) await Task.Delay(200);
    }

    public Task DisposeAsync()
    {
        // Killing the whole tree also ends any process the dotnet host started.
        _proceso?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }

    /// <summary>Un cliente con la sesión del gerente sembrado, como la deja LoginWindow.</summary>
    public async Task<ApiClient> GerenteAsync()
    {
        var api = new ApiClient(Url);
        Assert.True(await api.LoginAsync("gerente", "lanbedex"));
        return api;
    }
}

[CollectionDefinition("api")]
public sealed class ColeccionApi : ICollectionFixture<ServidorApi>;
