namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public enum GorgiasSyncSource
{
    /// <summary>
    /// A new customer registered.
    /// </summary>
    Registration = 10,

    /// <summary>
    /// An existing customer record was updated (profile details possibly changed).
    /// </summary>
    CustomerUpdated = 20,

    /// <summary>
    /// The customer performed an order-related action (placed / changed order status).
    /// </summary>
    OrderEvent = 30,

    /// <summary>
    /// Explicitly triggered from the admin panel (Sync now, Queue selected).
    /// </summary>
    Admin = 40,

    /// <summary>
    /// Queued by the "Queue all registered customers" action.
    /// </summary>
    Scan = 50,

    /// <summary>
    /// The customer requested data deletion (GDPR right to erasure) - the customer record may already be deleted
    /// by the time this runs, so the profile cannot be loaded and the record is removed from Gorgias directly.
    /// </summary>
    Gdpr = 60
}
