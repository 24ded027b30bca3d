/*
 * Provisions the Gorgias side for one settings scope. It first checks that API credentials exist
 * and that the license passes, then resolves the store and makes sure a sidebar token exists. Next
 * it creates an HTTP integration that posts ticket events to the store's sidebar endpoint,
 * carrying the token as a header. It then creates a widget bound to that integration. Each id is
 * saved to settings as soon as it is known. Every exit returns a tuple of integration id, widget
 * id and error text, and the details of both API calls are written to one setup log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Services.Configuration;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public partial class GorgiasService : IGorgiasService
{
    public async Task<(long IntegrationId, long WidgetId, string Error)> CreateInGorgiasAsync(int storeScope = 0)
    {
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);
        if (!HasApiCredentials(settings))
            return (0, 0, "MANUAL_API_CREDENTIALS_REQUIRED");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, licenseError);

        // A store scope loads that store. The default scope of 0 takes the first store that
        // GetAllStoresAsync returns.
        Store? store = null;
        if (storeScope > 0)
            store = await _storeService.GetStoreByIdAsync(storeScope);
        else
        {
            var stores = await _storeService.GetAllStoresAsync();
            store = stores.FirstOrDefault();
        }

        if (store is null)
            return (0, 0, "IDENTIFY_STORE_FAILED");

        // The token is generated only when none exists, and it is saved before the integration is
        // built. The header sent to Gorgias therefore matches the stored value that the sidebar
        // endpoint will compare against.
        if (string.IsNullOrWhiteSpace(settings.SidebarToken))
        {
            settings.SidebarToken = GorgiasDefaults.GenerateToken();
            await _settingService.SaveSettingAsync(settings, x => x.SidebarToken, storeScope, false);
            // SaveSettingAsync is called with cache clearing off, so the cache is cleared
            // explicitly here to make the new token visible to later loads.
            await _settingService.ClearCacheAsync();
        }

        var connection = CreateConnection(settings, storeScope);
        // Both responses are appended to this builder, so a failure log also shows the earlier
        // call.
        var logDetails = new StringBuilder();

        const string Method = "POST";

        var integrationRequest = new GorgiasIntegrationRequest
        {
            Name = "Nopcommerce Inject " + store.Name,
            Description = "Nopcommerce Integration created by Gorgias plugin for Nopcommerce. Do not remove, renamed, edit, or change settings.",
            Http = new GorgiasHttpIntegration
            {
                Url = GetEndpointUrl(store, GorgiasDefaults.SidebarPath),
                Method = Method,
                Headers = new Dictionary<string, string>
                    {
                        { GorgiasDefaults.SidebarTokenHeader, settings.SidebarToken }
                    },
                Triggers = new Dictionary<string, bool>
                    {
                        { "ticket-message-created", true },
                        { "ticket-created", true },
                        { "ticket-updated", true },
                    },
                RequestContentType = GorgiasDefaults.JsonContentType,
                ResponseContentType = GorgiasDefaults.JsonContentType
            }
        };

        var integrationResponse = await _gorgiasHttpClient.CreateHttpIntegrationAsync(connection, integrationRequest, new[] { settings.SidebarToken });
        logDetails.AppendLine(integrationResponse.FormatDetails()).AppendLine();

        // When Data is null, Data?.Id > 0 evaluates to false. A successful response without a
        // positive id is therefore treated as a failure.
        if (!integrationResponse.IsSuccess || !(integrationResponse.Data?.Id > 0))
        {
            var error = integrationResponse.IsSuccess ? "INTEGRATION_CREATED_BUT_ID_NOT_FOUND" : integrationResponse.Error;
            await _logService.LogAsync(settings, storeScope, GorgiasLogType.Setup, GorgiasLogLevel.Error,
                $"Failed to create HTTP integration for {GorgiasDefaults.SystemName}: {error}", logDetails.ToString());
            return (0, 0, error);
        }

        var integrationId = integrationResponse.Data.Id;
        settings.GorgiasIntegrationId = integrationId;
        // The integration id is stored before the widget call, so it stays saved even if creating
        // the widget fails.
        await _settingService.SaveSettingAsync(settings, x => x.GorgiasIntegrationId, storeScope, false);

        var widgetRequest = new GorgiasWidgetRequest
        {
            IntegrationId = integrationId,
            Template = BuildWidgetTemplate(GetStoreUrl(store) + GorgiasDefaults.AdminOrderListPath)
        };

        var widgetResponse = await _gorgiasHttpClient.CreateWidgetAsync(connection, widgetRequest);
        logDetails.AppendLine(widgetResponse.FormatDetails());

        if (!widgetResponse.IsSuccess || !(widgetResponse.Data?.Id > 0))
        {
            // Cache clearing is needed on this path too, because the integration id was saved
            // without clearing the cache.
            await _settingService.ClearCacheAsync();
            var error = widgetResponse.IsSuccess ? "WIDGET_CREATED_BUT_ID_NOT_FOUND" : widgetResponse.Error;
            await _logService.LogAsync(settings, storeScope, GorgiasLogType.Setup, GorgiasLogLevel.Warning,
                $"HTTP integration {integrationId} was created, but widget creation failed: {error}", logDetails.ToString());
            // This partial result returns a non-zero integration id with a widget id of 0 and an
            // error. Callers can tell it apart from a complete failure, which returns 0 and 0.
            return (integrationId, 0, $"HTTP integration {integrationId} was created, but widget creation failed: {error}");
        }

        settings.GorgiasWidgetId = widgetResponse.Data.Id;
        await _settingService.SaveSettingAsync(settings, x => x.GorgiasWidgetId, storeScope, false);
        await _settingService.ClearCacheAsync();

        // The success entry is still subject to the log mode filter in LogAsync.
        await _logService.LogAsync(settings, storeScope, GorgiasLogType.Setup, GorgiasLogLevel.Success,
            $"Created HTTP integration and widget for store {store.Name}. Integration: {integrationId}, widget: {settings.GorgiasWidgetId}", logDetails.ToString());

        // A null error marks a complete setup, and both ids have been saved to settings.
        return (integrationId, settings.GorgiasWidgetId, null);
    }
}
