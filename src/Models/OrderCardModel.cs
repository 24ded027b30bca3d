/*
 * Gathers what the order card shows: order number, customer email, search link, licence note, log
 * access and the logged agent actions.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models {
    public record OrderCardModel : BaseNopModel {
        /// <summary>
        /// Actions starts as an empty list, so views can loop over it without a null check.
        /// </summary>
        public OrderCardModel() {
            Actions = new List<OrderActionRowModel>();
        }
        public int OrderId { get; set; }
        public string? CustomOrderNumber { get; set; }

        public IList<OrderActionRowModel> Actions { get; set; }
        public bool CanViewLog { get; set; }
        public int LogCount { get; set; }
        public string? Email { get; set; }

        public string? SearchUrl { get; set; }
        public string? LicenseMessage { get; set; }
    }
}
