/*
 * Tests the Gorgias API credentials for a store scope by fetching the account. It logs the result,
 * and on success it stores the account name, domain and test time in settings.
 */
using System.Linq.Expressions;
using Nop.Services.Configuration;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public partial class GorgiasService : IGorgiasService
{
    /// <summary>
    /// Returns either an account with a null error or a null account with an error message; the two
    /// are never both set.
    /// </summary>
    public async Task<(GorgiasAccount Account, string Error)> TestConnectionAsync(int storeScope = 0)
    {
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);

        if (!HasApiCredentials(settings))
            return (null, "API settings are incomplete.");

        var result = await _gorgiasHttpClient.GetAccountAsync(CreateConnection(settings, storeScope));
        if (!result.IsSuccess)
        {
            await _logService.LogAsync(settings, storeScope, GorgiasLogType.Connection, GorgiasLogLevel.Error, $"Gorgias connection test failed: {result.Error}", result.FormatDetails());
            return (null, result.Error);
        }

        // A successful but empty response still yields an account. The domain falls back to the
        // normalized configured subdomain, and the name falls back to the domain.
        var account = result.Data ?? new GorgiasAccount();
        if (string.IsNullOrWhiteSpace(account.Domain))
            account.Domain = GorgiasDefaults.NormalizeSubdomain(settings.Subdomain);

        if (string.IsNullOrWhiteSpace(account.Name))
            account.Name = account.Domain;

        // Account details are saved under the store id that GetSettingStoreAsync reports for the
        // ApiKey setting at this scope.
        var currentStoreId = await GetSettingStoreAsync(settings, x => x.ApiKey, storeScope);

        settings.AccountName = account.Name ?? string.Empty;
        settings.AccountDomain = account.Domain ?? string.Empty;
        settings.ConnectionTestedOnUtc = DateTime.UtcNow;

        // Each save skips clearing the cache, and a single ClearCacheAsync follows once all three
        // values are written.
        await _settingService.SaveSettingAsync(settings, x => x.AccountName, currentStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.AccountDomain, currentStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.ConnectionTestedOnUtc, currentStoreId, false);
        await _settingService.ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, GorgiasLogType.Connection, GorgiasLogLevel.Success, $"Gorgias connection test succeeded for {account.Name} ({account.Domain}).", result.FormatDetails());

        return (account, null);
    }
}
