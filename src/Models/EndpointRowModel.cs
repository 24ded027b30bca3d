/*
 * Carries one store's helpdesk sidebar settings as a flat row: store identity, sidebar and store
 * URLs, access token and HTTPS flag.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models {
    public record EndpointRowModel : BaseNopModel {
        public int StoreId { get; set; }
        public string? StoreName { get; set; }
        public string? SidebarUrl { get; set; }
        public string? StoreUrl { get; set; }
        public string? Token { get; set; }
        public bool IsHttps { get; set; }
    }
}
