/*
 * Describes one action button: label, target URL, extra parameters, and whether the action is
 * allowed.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models {
    public record ActionButtonRowModel : BaseNopModel {
        public string? Label { get; set; }
        public string? Url { get; set; }
        public string? Params { get; set; }
        public bool IsAllowed { get; set; }
    }
}
