/*
 * Holds what the customer card shows about one customer's helpdesk sync: whether a record exists,
 * status, helpdesk id and link, timing, last error, permissions and log count. Fields with display
 * attributes take their captions from localized resources.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models {
    public record CustomerCardModel : BaseNopModel {
        public int CustomerId { get; set; }
        public bool HasRecord { get; set; }

        /// <summary>
        /// The status is carried twice, as a numeric id and as ready-to-show text.
        /// </summary>
        public int StatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Card.Customer.Status")]
        public string? Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Card.Customer.GorgiasId")]
        public long? GorgiasCustomerId { get; set; }
        public string? GorgiasCustomerUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Card.Customer.SyncedOn")]
        public DateTime? SyncedOn { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Card.Customer.LastError")]
        public string? LastError { get; set; }
        /// <summary>
        /// Nullable, so an unscheduled retry stays empty instead of a default date; the null
        /// initializer only restates the default.
        /// </summary>
        public DateTime? NextAttemptOn { get; set; } = null;

        public string? SearchUrl { get; set; }

        public bool CanSync { get; set; }
        public bool CanViewLog { get; set; }
        public int LogCount { get; set; }
        public string? LicenseMessage { get; set; }
    }
}
