using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;

public static class GorgiasCacheKeys
{
    /// <summary>
    /// Sidebar response; {0} : store id, {1} : email hash
    /// </summary>
    public static CacheKey SidebarCacheKey => new("MelveVo.Gorgias.Sidebar.{0}-{1}", "MelveVo.Gorgias.Sidebar.");

    /// <summary>
    /// Last synced customer fingerprint; {0} : customer id
    /// </summary>
    public static CacheKey CustomerFingerprintCacheKey => new("MelveVo.Gorgias.CustomerFingerprint.{0}");

    /// <summary>
    /// Order question throttle; {0} : order id
    /// </summary>
    public static CacheKey OrderQuestionCacheKey => new("MelveVo.Gorgias.OrderQuestion.{0}");

    /// <summary>
    /// Unauthorized request log throttle; {0} : source hash
    /// </summary>
    public static CacheKey UnauthorizedCacheKey => new("MelveVo.Gorgias.Unauthorized.{0}");
}
