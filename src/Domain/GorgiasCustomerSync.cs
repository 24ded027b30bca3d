/*
 * Holds the sync record for one customer in one store, pushed to Gorgias: retry bookkeeping, last
 * error, remote id and timestamps. Status and source are stored as integers and exposed as enum
 * views.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public class GorgiasCustomerSync : BaseEntity
{
    public int CustomerId { get; set; }

    public int StoreId { get; set; }

    public int StatusId { get; set; }

    public int LastSourceId { get; set; }

    public string Email { get; set; }

    public string ExternalId { get; set; }

    public long? GorgiasCustomerId { get; set; }

    public string PayloadHash { get; set; }

    public DateTime? DataVersionUtc { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? SyncedOnUtc { get; set; }

    /// <summary>
    /// Casts StatusId both ways with no range check, so an unknown stored integer reads back as an
    /// undefined enum value.
    /// </summary>
    public GorgiasSyncStatus Status
    {
        get => (GorgiasSyncStatus)StatusId;
        set => StatusId = (int)value;
    }

    public GorgiasSyncSource LastSource
    {
        get => (GorgiasSyncSource)LastSourceId;
        set => LastSourceId = (int)value;
    }
}
