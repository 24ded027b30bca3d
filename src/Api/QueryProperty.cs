namespace MelveVo.Plugin.Misc.Gorgias.Api;

/// <summary>
/// Names of the Gorgias API query parameters
/// </summary>
public static class QueryProperty
{
    public const string Limit = "limit";
    public const string Email = "email";
}
