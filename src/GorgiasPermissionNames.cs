/*
 * Aliases the plugin's two permission names to existing nopCommerce standard permissions for
 * managing settings and editing customers.
 */
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.Gorgias;

public static class GorgiasPermissionNames
{
    public const string ViewSyncLog = StandardPermission.Configuration.MANAGE_SETTINGS;
    public const string SyncCustomers = StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE;
}
