/*
 * Holds one stored log entry for a store, optionally tied to a customer, order or agent email. Its
 * type and level are stored as integers.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public class GorgiasLog : BaseEntity
{
    public int StoreId { get; set; }

    public int LogTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int CustomerId { get; set; }

    public int OrderId { get; set; }

    public string AgentEmail { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Typed views over LogTypeId and LogLevelId; setting either one updates the stored integer.
    /// </summary>
    public GorgiasLogType LogType
    {
        get => (GorgiasLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public GorgiasLogLevel LogLevel
    {
        get => (GorgiasLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
