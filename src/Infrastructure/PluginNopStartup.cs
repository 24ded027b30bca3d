using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Gorgias.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class PluginNopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<GorgiasHttpClient>();
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<GorgiasSettings>().showDebugInfo));
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<GorgiasModelFactory>();
        services.AddScoped<GorgiasEndpointAuthorizer>();
        services.AddScoped<IGorgiasService, GorgiasService>();
        services.AddScoped<IGorgiasCustomerSyncService, GorgiasCustomerSyncService>();
        services.AddScoped<IGorgiasLogService, GorgiasLogService>();
        services.AddScoped<IGorgiasSidebarService, GorgiasSidebarService>();
        services.AddScoped<IGorgiasOrderActionService, GorgiasOrderActionService>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
