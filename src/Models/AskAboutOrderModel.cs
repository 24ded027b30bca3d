using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models
{
    /// <summary>
    /// Represents a customer ask about order model
    /// </summary>
    public record AskAboutOrderModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the Order identifier
        /// </summary>
        public int OrderId { get; set; }
        
        /// <summary>
        /// Gets or sets the Custom order number
        /// </summary>
        public string CustomOrderNumber { get; set; }
        
        /// <summary>
        /// Gets or sets the Subject
        /// </summary>
        [NopResourceDisplayName("MelveVo.Plugin.Misc.Gorgias.Public.AskAboutOrder.Subject")]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the Message
        /// </summary>
        [NopResourceDisplayName("MelveVo.Plugin.Misc.Gorgias.Public.AskAboutOrder.Message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether captha is enabled
        /// </summary>
        public bool DisplayCaptcha { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message was successfully sent
        /// </summary>
        public bool SuccessfullySent { get; set; }

        /// <summary>
        /// Gets or sets the result
        /// </summary>
        public string Result { get; set; }
        
        #endregion
    }
}
