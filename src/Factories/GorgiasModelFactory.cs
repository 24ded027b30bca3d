/*
 * Builds admin-page models and text snippets for the Gorgias integration from stores, per-store
 * settings and localized resources. Endpoint rows pair each store's normalized URL with its
 * sidebar token. Action rows fill localized templates, with each row gated by a settings flag.
 * Static helpers produce the chat script tag, a curl command and sample macro JSON. Sync records
 * become view models with localized enum names and user-local times.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Models;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Factories;

public class GorgiasModelFactory(IDateTimeHelper dateTimeHelper,
    ILocalizationService localizationService,
    ISettingService settingService,
    IStoreService storeService)
{
    /// <summary>
    /// Null stays null; otherwise the UTC value is converted to the current user's time zone.
    /// </summary>
    private async Task<DateTime?> ToLocalDateAsync(DateTime? utcDate)
    {
        return utcDate.HasValue
            ? await dateTimeHelper.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Null or blank input yields an empty string, not "/". Otherwise the trimmed URL gains a
    /// trailing slash if it lacks one, so callers can append paths directly.
    /// </summary>
    private static string NormalizeStoreUrl(string url)
    {
        url = (url ?? string.Empty).Trim();
        return !string.IsNullOrEmpty(url) && !url.EndsWith('/') ? url + "/" : url;
    }

    /// <summary>
    /// Cuts off everything up to and including the first case-insensitive match of each marker. The
    /// id then runs until the first character that is not a letter, digit, hyphen or underscore.
    /// For example, "gorgias-chat-rules-ab12.js" becomes "ab12.js" and then stops at the dot,
    /// giving "ab12". Null gives an empty string.
    /// </summary>
    public static string NormalizeChatAppId(string value)
    {
        var result = (value ?? string.Empty).Trim();
        
        var scriptIndex = result.IndexOf("gorgias.chat/messenger/", StringComparison.InvariantCultureIgnoreCase);
        
        if (scriptIndex >= 0)
            result = result[(scriptIndex + "gorgias.chat/messenger/".Length)..];

        var rulesIndex = result.IndexOf("gorgias-chat-rules-", StringComparison.InvariantCultureIgnoreCase);
        
        if (rulesIndex >= 0)
            result = result[(rulesIndex + "gorgias-chat-rules-".Length)..];

        var builder = new StringBuilder();
        
        foreach (var character in result)
        {
            if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
                break;
            
            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// A non-blank custom snippet wins and is returned trimmed. Otherwise a script tag is built
    /// from the normalized app id, or an empty string is returned if no id remains. The loader URL
    /// is HTML-encoded because it sits inside an attribute.
    /// </summary>
    public static string GetChatSnippet(GorgiasSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings?.ChatInstallSnippet))
            return settings.ChatInstallSnippet.Trim();

        var appId = NormalizeChatAppId(settings?.ChatAppId);
        
        if (string.IsNullOrEmpty(appId))
            return string.Empty;

        return
            $"<script id=\"{GorgiasDefaults.ChatScriptElementId}\" src=\"" +
            $"{WebUtility.HtmlEncode(string.Format(GorgiasDefaults.ChatBundleLoaderUrlFormat, appId))}" +
            "\"></script>";
    }

    /// <summary>
    /// A storeScope of zero or less lists every store. A positive value keeps only the store with
    /// that id, and gives an empty list if none matches. Settings load per store, so each row shows
    /// that store's own token.
    /// </summary>
    public virtual async Task<IList<EndpointRowModel>> PrepareEndpointRowsAsync(int storeScope)
    {
        var rows = new List<EndpointRowModel>();
        var stores = await storeService.GetAllStoresAsync();
        
        foreach (var store in stores)
        {
            if (storeScope > 0 && store.Id != storeScope)
                continue;

            var settings = await settingService.LoadSettingAsync<GorgiasSettings>(store.Id);
            var storeUrl = NormalizeStoreUrl(store.Url);
            
            rows.Add(new EndpointRowModel
            {
                StoreId = store.Id,
                StoreName = store.Name,
                StoreUrl = storeUrl,
                SidebarUrl = storeUrl + GorgiasDefaults.SidebarPath,
                Token = settings.SidebarToken,
                IsHttps = storeUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase)
            });
        }

        return rows;
    }

    /// <summary>
    /// Both templates are fetched once and shared by the local builder, which replaces every "{0}".
    /// The URL template receives the store URL plus the action path, and the parameter template
    /// receives the action's extra parameters. Label keys append the action name to a common
    /// prefix.
    /// </summary>
    public virtual async Task<IList<ActionButtonRowModel>> PrepareActionRowsAsync(GorgiasSettings settings, string storeUrl)
    {
        storeUrl = NormalizeStoreUrl(storeUrl);
        var paramsText = await localizationService.GetResourceAsync("Plugins.MelveVo.Gorgias.ActionsParamTmpl");
        var urlText = await localizationService.GetResourceAsync("Plugins.MelveVo.Gorgias.ActionsUrlTmpl");

        async Task<ActionButtonRowModel> row(string labelResource, string path, string extraParams, bool allowed)
        {
            return new ActionButtonRowModel
            {
                Label = await localizationService.GetResourceAsync("Plugins.MelveVo.Gorgias.Actions" + labelResource),
                Url = urlText.Replace("{0}", storeUrl + path),
                Params = paramsText.Replace("{0}", extraParams),
                IsAllowed = allowed
            };
        }

        // Rows are awaited one after another in this fixed order, and each IsAllowed copies the
        // matching settings flag.
        return new List<ActionButtonRowModel>
        {
            await row("CancelOrder", GorgiasDefaults.CancelOrderPath, "{{ticket.customer.externalId}}{{ticket.trigger.params.orderId}}", settings.AllowCancelOrder),
            await row("RefundOrder", GorgiasDefaults.RefundOrderPath, string.Empty, settings.AllowRefund),
            await row("RefundOrderPartially", GorgiasDefaults.PartialRefundPath, "&amount={{ticket.trigger.params.adjustedPrice}}", settings.AllowPartialRefund),
            await row("ResendOrderConfirmation", GorgiasDefaults.ResendConfirmationPath, string.Empty, settings.AllowResendOrderConfirmation),
            await row("CreateNewOrderNote", GorgiasDefaults.AddNotePath, "%20OrderId%20{{ticket.trigger.params.orderId}}", settings.AllowAddOrderNote)
        };
    }

    /// <summary>
    /// Null yields an empty string. Each backslash-newline pair is a shell line continuation.
    /// Doubled braces in the interpolated line print single braces, so the url value is the token,
    /// a colon and space, then the store URL and sidebar path.
    /// </summary>
    public static string GetCurlExample(EndpointRowModel row)
    {
        if (row == null)
            return string.Empty;

        return "curl \\\n" +
               $"  -X PUT '{GorgiasDefaults.IntegrationApiUrl}' \\\n" +
               "  -H 'Content-Type: application/json' \\\n" +
               "  -d '\n" +
               "    {\n" +
               $"        \"http\": {{ \"url\": \"{row.Token}: {row.StoreUrl}{GorgiasDefaults.SidebarPath}\" }}\n" +
               "    }\n" +
               "    '";
    }

    /// <summary>
    /// A positive id is inserted as-is; zero or negative leaves a placeholder. The four samples
    /// share one prefix and are separated by blank lines.
    /// </summary>
    public static string GetMacroExamples(long integrationId)
    {
        var id = integrationId > 0 ? integrationId.ToString() : "<YOUR-INTEGRATION-ID>";
        var prefix = "{ \"actions\": [ { \"name\": \"http\", \"action_key\": \"ActionButton -1699e7d3e218e298992de15debbc58931a00e484\", \"action_label\": \"Cancel Order\", \"type\": \"http\", \"integration_id\": " + id + ", ";
        
        return string.Join("\n\n", new[]
        {
            prefix + "\"params\": { \"method\": \"GET\", \"url\": \"\" } } ] }",
            prefix + "\"params\": { \"method\": \"GET\", \"url\": \"{{store.orders_count}}\" } } ] }",
            prefix + "\"params\": { \"method\": \"GET\", \"url\": \"{{store.orders_count}}\" } }, { \"name\": \"http\", \"action_label\": \"Another Order\", \"params\": { \"method\": \"GET\", \"url\": \"{{store.orders_count}}\" }} ] }",
            prefix + "\"http\": {\"method\": \"GET\", \"url\": \"{{customer.external_id}}\" }} ] }"
        });
    }

    /// <summary>
    /// A blank name falls back to "Customer" plus the id, e.g. "Customer 42". The loaded customer's
    /// email is preferred over the record's email when the customer is not null.
    /// </summary>
    public virtual async Task<GorgiasCustomerSyncModel> PrepareSyncModelAsync(GorgiasCustomerSync record,
        Customer customer, string customerName, string storeName, string subdomain)
    {
        return new GorgiasCustomerSyncModel
        {
            Id = record.Id,
            CustomerId = record.CustomerId,
            
            CustomerName = !string.IsNullOrWhiteSpace(customerName)
                ? customerName
                : $"Customer {record.CustomerId}",
            
            Email = customer?.Email ?? record.Email,
            StoreName = storeName,
            StatusId = record.StatusId,
            
            Status = await localizationService.GetLocalizedEnumAsync(record.Status),
            LastSource = await localizationService.GetLocalizedEnumAsync(record.LastSource),
            
            GorgiasCustomerId = record.GorgiasCustomerId,
            GorgiasCustomerUrl = GorgiasDefaults.GetCustomerUrl(subdomain, record.GorgiasCustomerId),
            
            Attempts = record.Attempts,
            LastError = record.LastError,
            
            SyncedOn = await ToLocalDateAsync(record.SyncedOnUtc),
            NextAttemptOn = await ToLocalDateAsync(record.NextAttemptOnUtc),
            UpdatedOn = (await ToLocalDateAsync(record.UpdatedOnUtc)).Value
        };
    }
}
