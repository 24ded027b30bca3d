using System.Net;
using System.Net.Sockets;
using GorgiasApi;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Gorgias.Tests;

/// <summary>
/// The example host, started once for all tests through its own Program (wiring, DI, routes, install, seed)
/// </summary>
public class HostFixture : WebApplicationFactory<Program>
{
    public HostFixture()
    {
        //settings of the example host: a free local port for the Gorgias stand-in, a fresh plugin database
        Environment.SetEnvironmentVariable("GorgiasStandIn__Url", $"http://127.0.0.1:{FreePort()}");
        Environment.SetEnvironmentVariable("ConnectionStrings__Plugins", $"Data Source={Path.Combine(Path.GetTempPath(), $"gorgias-{Guid.NewGuid():N}.db")}");
        Environment.SetEnvironmentVariable("Urls", "http://localhost");
        Environment.SetEnvironmentVariable("TaskRunner__CheckSeconds", "3600");
    }

    public GorgiasStandIn Gorgias => Services.GetRequiredService<GorgiasStandIn>();

    /// <summary>
    /// Runs the given code in a new service scope of the host
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
