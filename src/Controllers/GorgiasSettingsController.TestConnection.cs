/*
 * Runs a connection test for the scope and shows the outcome to the admin as a notification.
 */
using System.Threading.Tasks;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

public partial class GorgiasSettingsController : BaseAdminController
{
    private async Task TestConnectionAsync(int storeScope)
    {
        var (account, error) = await _gorgiasService.TestConnectionAsync(storeScope);

        // A non-null account means success, and its name and domain become format arguments 0 and
        // 1 of the success text; otherwise the error is argument 0 of the failure text.
        if (account != null)
        {
            var message = await _localizationService.GetResourceAsync("Admin.Plugins.Gorgias.Connection.Success");
            _notificationService.SuccessNotification(string.Format(message, account.Name, account.Domain));
        }
        else
        {
            var message = await _localizationService.GetResourceAsync("Admin.Plugins.Gorgias.Connection.Failed");
            _notificationService.ErrorNotification(string.Format(message, error));
        }
    }
}
