/*
 * Holds one store's connection settings, each of which may be null until it is set.
 */
namespace MelveVo.Plugin.Misc.Gorgias.Services;

public class GorgiasConnection
{
    public int StoreId { get; set; }
    public string? Subdomain { get; set; }
    public string? Username { get; set; }
    public string? ApiKey { get; set; }

    /// <summary>
    /// True only when all three strings hold non-whitespace text; null, empty or blank values count
    /// as missing.
    /// </summary>
    public bool HasCredentials =>
        !string.IsNullOrWhiteSpace(Subdomain)
        && !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(ApiKey);
}
