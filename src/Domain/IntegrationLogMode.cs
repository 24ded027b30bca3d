namespace MelveVo.Plugin.Misc.Gorgias.Domain;

/// <summary>
/// Controls how much detail is written to the Integration Logs table,
/// so store owners can balance diagnostics against database growth.
/// </summary>
public enum IntegrationLogMode
{
    All = 0,

    WarningsAndErrors = 10,

    ErrorsOnly = 20
}
