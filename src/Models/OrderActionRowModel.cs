/*
 * One logged agent action on an order; the entity base model adds an Id to its time, agent, level
 * and message.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models {
    public record OrderActionRowModel : BaseNopEntityModel {
        public DateTime CreatedOn { get; set; }
        public string? AgentEmail { get; set; }
        public int LogLevelId { get; set; }
        public string? LogLevel { get; set; }
        public string? Message { get; set; }
    }
}
