/*
 * Replaces either the Actions or the Sidebar token for a scope with a freshly generated one. It
 * saves only that one setting, clears the setting caches, logs the change with the token masked,
 * and confirms it to the administrator.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

/// <summary>
/// Admin controller for Gorgias plugin settings.
/// </summary>
public partial class GorgiasSettingsController : BaseAdminController
{
    [NonAction]
    public async Task RegenerateTokenAsync(int storeScope, bool actions)
    {
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);
        var token = GorgiasDefaults.GenerateToken();

        if (actions)
        {
            settings.ActionsToken = token;
            // Saved with the scope's store id, so in a store scope this writes a store-specific
            // token whatever the override checkbox shows.
            await _settingService.SaveSettingAsync(settings, s => s.ActionsToken, storeScope, false);
        }
        else
        {
            settings.SidebarToken = token;
            await _settingService.SaveSettingAsync(settings, s => s.SidebarToken, storeScope, false);
        }

        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Only the masked form reaches the log: "Token regenerated for Sidebar: " followed by the
        // output of GorgiasHttpClient.Mask.
        await _logService.LogAsync(
            settings,
            storeScope,
            GorgiasLogType.Setup,
            GorgiasLogLevel.Success,
            $"Token regenerated for {(actions ? "Actions" : "Sidebar")}: {GorgiasHttpClient.Mask(token)}");

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.Gorgias.Token.Regenerate.Confirmed"));
    }
}
