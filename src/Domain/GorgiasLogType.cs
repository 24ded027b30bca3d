/*
 * Category of a log entry, naming the integration area that wrote it.
 */
namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public enum GorgiasLogType
{
    Connection = 10,

    Sidebar = 20,

    OrderAction = 30,

    CustomerSync = 40,

    Ticket = 50,

    Setup = 60,

    Other = 70
}
