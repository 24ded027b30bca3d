/*
 * Order operations that can be requested, each with a fixed numeric value.
 */
namespace MelveVo.Plugin.Misc.Gorgias.Domain;

public enum GorgiasOrderAction
{
    CancelOrder = 10,
    
    Refund = 20,
    
    PartialRefund = 30,    
    
    ResendOrderConfirmation = 40,
    
    AddOrderNote = 50
}
