/*
 * Helpers for the plugin's admin settings pages: one turns the members of an enum into plain
 * drop-down items, the other shows the service's licence message to the administrator as an error
 * notification.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

/// <summary>
/// Represents plugin settings controller
/// </summary>
public partial class GorgiasSettingsController : BaseAdminController
{
    /// <summary>
    /// Prepare select list items of an enum
    /// </summary>
    /// <typeparam name="TEnum">Enum type</typeparam>
    /// <param name="value">Value</param>
    /// <returns>Result list</returns>
    private async Task<IList<SelectListItem>> GetSelectItemsAsync<TEnum>( TEnum value ) where TEnum : struct, Enum
    {
        // The value passed in only fixes the enum type, since no item is marked selected, and each
        // item is rebuilt with just its text and value.
        return ( await value.ToSelectListAsync( markCurrentAsSelected: false ) ).Select( item => new SelectListItem( item.Text, item.Value ) ).ToList();
    }

    /// <summary>
    /// Check licence state
    /// </summary>
    private async Task CheckLicenceAsync()
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
        // A null or empty message means there is nothing to report, so no notification is added.
        if ( !string.IsNullOrEmpty( message ) )
            _notificationService.ErrorNotification( message, true );
    }
}
