using System.Net;
using System.Net.Sockets;
using System.Reflection;
using GorgiasApi;
using MelveVo.Plugin.Misc.Gorgias;
using Microsoft.Extensions.Configuration;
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
    /// Changes and saves the plugin settings of all stores (store 0) through the host's setting service
    /// </summary>
    public Task<GorgiasSettings> SaveSettingsAsync(Action<GorgiasSettings> change) => InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<Nop.Services.Configuration.ISettingService>();
        var settings = await settingService.LoadSettingAsync<GorgiasSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return settings;
    });

    /// <summary>
    /// Sets the Gorgias stand-in's account as the plugin's API credentials
    /// </summary>
    public void Connect(GorgiasSettings settings)
    {
        var configuration = Services.GetRequiredService<IConfiguration>();
        settings.Subdomain = configuration["GorgiasStandIn:Domain"];
        settings.ApiUsername = configuration["GorgiasStandIn:Username"];
        settings.ApiKey = configuration["GorgiasStandIn:ApiKey"];
    }

    /// <summary>
    /// Calls a protected method of a plugin service (code that lies past the licence check)
    /// </summary>
    public static Task<T> CallAsync<T>(object service, string method, params object[] arguments) =>
        (Task<T>)service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(service, arguments);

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
