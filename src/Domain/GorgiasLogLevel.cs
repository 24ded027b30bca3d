/*
 * Severity of a log entry, numbered in tens from Success up to Error.
 */
namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public enum GorgiasLogLevel
{
    Success = 10,
    
    Warning = 20,
    
    Error = 30,
}
