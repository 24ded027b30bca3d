namespace MelveVo.Plugin.Misc.Gorgias;

public static class GorgiasPermissionNames
{
    public const string ViewSyncLog = "MelveVo.Gorgias.ViewSyncLog";
    public const string SyncCustomers = "MelveVo.Gorgias.SyncCustomers";
}
