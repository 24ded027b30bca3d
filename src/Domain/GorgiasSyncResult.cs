/*
 * Holds the outcome of syncing one customer, with the remote id, error text and a
 * connection-problem flag.
 */
namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public class GorgiasSyncResult
{
    public bool Success { get; set; }

    public bool Unchanged { get; set; }

    public bool Skipped { get; set; }

    public long? GorgiasCustomerId { get; set; }

    public string Error { get; set; }

    public bool IsConnectionProblem { get; set; }
}
