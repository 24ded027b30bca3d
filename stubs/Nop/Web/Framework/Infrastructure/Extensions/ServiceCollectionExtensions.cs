// Stand-in for nopCommerce (Nop.Web.Framework.Infrastructure.Extensions): registration of the stand-in's services.
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the stand-in: shared in-memory data and cache (singletons), repositories and services (scoped),
    /// every settings class of the stand-in and of <paramref name="pluginAssemblies"/> (scoped, loaded for the
    /// current store) and every IConsumer&lt;T&gt; of <paramref name="pluginAssemblies"/> (scoped)
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, params Assembly[] pluginAssemblies)
    {
        services.AddHttpContextAccessor();

        //state shared by all requests
        services.AddSingleton<MemoryDataStore>();
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddSingleton<INopFileProvider>(provider =>
            new NopFileProvider(provider.GetService<IWebHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));

        //per request
        services.AddScoped(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IReturnRequestService, ReturnRequestService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IHtmlFormatter, HtmlFormatter>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<INewsLetterSubscriptionService, NewsLetterSubscriptionService>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPermissionService, PermissionService>();

        var assemblies = pluginAssemblies.Prepend(typeof(ISettings).Assembly).Distinct().ToList();
        var types = assemblies.SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition).ToList();

        //settings of the current store
        foreach (var settingsType in types.Where(type => typeof(ISettings).IsAssignableFrom(type)))
        {
            services.AddScoped(settingsType, provider =>
            {
                var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                return provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, storeId).GetAwaiter().GetResult();
            });
        }

        //event consumers of the plugins
        foreach (var consumerType in types.Where(type => pluginAssemblies.Contains(type.Assembly)))
        {
            // Only classes of the plugin assemblies are registered as consumers. nopCommerce
            // registers every IConsumer<T> implementation its type finder finds in the loaded
            // assemblies.
            foreach (var consumerInterface in consumerType.GetInterfaces().Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumerInterface, consumerType);
        }

        return services;
    }
}
