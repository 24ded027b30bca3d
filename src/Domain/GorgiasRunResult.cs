/*
 * Tallies a batch run by outcome, with a busy flag and a list of error messages that starts empty.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public class GorgiasRunResult
{
    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Unchanged { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public bool IsBusy { get; set; }

    public IList<string> Errors { get; } = new List<string>();
}
