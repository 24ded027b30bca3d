namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public enum GorgiasSyncStatus
{
    /// <summary>
    /// The customer has registered and the information needs to be synchronized with Gorgias
    /// </summary>
    Queued = 10,
    
    /// <summary>
    /// The customer information has been synchronized with Gorgias
    /// </summary>
    Synced = 20,
    
    /// <summary>
    /// The synchronization with Gorgias has failed. We will try to synchronize again limited times
    /// </summary>
    Failed = 30,
    
    /// <summary>
    /// The synchronization with Gorgias has failed. The number of retry counts has reached the limit and don't try again
    /// </summary>
    Abandoned = 40,

    /// <summary>
    /// Deliberately not synchronized (e.g. guest or no-email customer) - excluded from the queue and from retries
    /// </summary>
    Skipped = 50
}
