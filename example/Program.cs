// The example host: does nopCommerce's part for the plugin and no more. It registers the nopCommerce stand-in and the
// plugin (through the plugin's own startup class), maps the plugin's routes and the admin area, installs the plugin,
// seeds a demo store, runs the scheduled tasks, renders the widget zones on four host pages and starts the Gorgias
// stand-in. Every address is a setting (appsettings.json or the command line).
using System.Reflection;
using System.Text.Json;
using Example;
using GorgiasApi;
using MelveVo.Plugin.Misc.Gorgias;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var plugin = typeof(GorgiasPlugin).Assembly;
var descriptorFile = Path.Combine(AppContext.BaseDirectory, "Plugins", GorgiasDefaults.SystemName, "plugin.json");
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorFile));

builder.Services.AddNopStandIn(plugin);
builder.Services.AddControllersWithViews()
    .AddApplicationPart(plugin)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory, ExclusionFilters.None)));
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies");

var startups = Instances<INopStartup>(plugin).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

foreach (var task in plugin.GetTypes().Where(type => typeof(IScheduleTask).IsAssignableFrom(type) && !type.IsAbstract))
    builder.Services.AddScoped(task);

builder.Services.AddScoped(services =>
{
    var instance = ActivatorUtilities.CreateInstance<GorgiasPlugin>(services);
    instance.PluginDescriptor = descriptor;
    return instance;
});

//the plugin calls https://{subdomain}.gorgias.com/api/; here those calls go to the Gorgias stand-in
var standInUrl = builder.Configuration["GorgiasStandIn:Url"];
builder.Services.AddTransient(_ => new GorgiasAddressHandler(new Uri(standInUrl)));
builder.Services.ConfigureHttpClientDefaults(http => http.AddHttpMessageHandler<GorgiasAddressHandler>());

builder.Services.AddSingleton(_ => GorgiasStandIn.Start(standInUrl, builder.Configuration["GorgiasStandIn:Domain"],
    builder.Configuration["GorgiasStandIn:Username"], builder.Configuration["GorgiasStandIn:ApiKey"]));

builder.Services.AddSingleton<TaskRunner>();
builder.Services.AddHostedService(services => services.GetRequiredService<TaskRunner>());

var app = builder.Build();
//started after the host is built, so that the host is the first one built (WebApplicationFactory takes that one)
var gorgias = app.Services.GetRequiredService<GorgiasStandIn>();
EngineContext.Current.ServiceProvider = app.Services;
Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "Logs"));
app.Lifetime.ApplicationStopping.Register(() => gorgias.StopAsync().Wait());

await DemoStore.InstallAsync(app.Services, app.Configuration);

foreach (var startup in startups)
    startup.Configure(app);
app.UseRouting();
foreach (var provider in Instances<IRouteProvider>(plugin).OrderByDescending(provider => provider.Priority))
    provider.RegisterRoutes(app);
app.MapControllerRoute("Homepage", "", new { controller = "Host", action = "Index" });
app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Host", action = "OrderDetails" });
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller}/{action=Index}/{id?}");

app.Run();

static IEnumerable<T> Instances<T>(Assembly assembly) => assembly.GetTypes()
    .Where(type => typeof(T).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (T)Activator.CreateInstance(type));

public partial class Program;
