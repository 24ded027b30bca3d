// Stand-in for nopCommerce (Nop.Core.Infrastructure): a startup class the host calls for each plugin.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public partial interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    /// <summary>Order in which the host calls the startups (lower first)</summary>
    int Order { get; }
}
