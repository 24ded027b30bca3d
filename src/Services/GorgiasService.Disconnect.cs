/*
 * Clears the Gorgias account connection (API key, account name, account domain and test time) for
 * one settings scope. At the default scope, blank values are saved. At a store scope, the store's
 * own setting rows are deleted so the store falls back to the default values. A store scope is
 * refused when the API key lookup reports store 0.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public partial class GorgiasService : IGorgiasService
{
    public async Task<(bool Success, string Error)> DisconnectAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);
        // Finds which store the API key setting is stored under, for the guard below.
        var apiKeyStoreId = await GetSettingStoreAsync(settings, x => x.ApiKey, storeScope);

        // Refuses the disconnect and returns the guidance message when a store scope is asked for
        // but the key lookup reports store 0. Nothing is changed in that case.
        if (storeScope > 0 && apiKeyStoreId == 0)
            return (false, "This plugin requires encrypting the API key (Admin → Configuration → Settings → Security). Please enable 'Encrypt sensitive data' in the admin settings, or configure the plugin at the Default scope (0) which does not require encryption.");

        if (storeScope == 0)
        {
            settings.ApiKey = string.Empty;
            settings.AccountName = string.Empty;
            settings.AccountDomain = string.Empty;
            settings.ConnectionTestedOnUtc = null;
        await _settingService.SaveSettingAsync(settings, x => x.ApiKey, 0, false);
        await _settingService.SaveSettingAsync(settings, x => x.AccountName, 0, false);
        await _settingService.SaveSettingAsync(settings, x => x.AccountDomain, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.ConnectionTestedOnUtc, 0, false);
        }
        else
        {
            await _settingService.DeleteSettingAsync(settings, x => x.ApiKey, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.AccountName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.AccountDomain, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.ConnectionTestedOnUtc, storeScope);
        }
        // Saves and deletes above run without clearing the cache, so one clear is done here after
        // all of them.
        await _settingService.ClearCacheAsync();

        // The log entry records which scope was disconnected. It uses the settings object loaded
        // at the start of the method.
        await _logService.LogAsync(settings, storeScope, GorgiasLogType.Connection, GorgiasLogLevel.Success,
            storeScope == 0 ? "Gorgias disconnected" : "Gorgias disconnected (store scope)");

        return (true, null);
    }
}
