// Stand-in for nopCommerce (Nop.Web.Framework.Extensions): reading the notifications kept in TempData.
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Services.Messages;

namespace Nop.Web.Framework.Extensions;

public static class NotificationExtensions
{
    /// <summary>Notifications kept for this page (TempData "nop.notifications"), removed once read</summary>
    public static IList<NotifyData> GetNotifications(this ITempDataDictionary tempData)
    {
        var notifications = NotificationService.Read(tempData);
        tempData.Remove(NotificationService.TEMP_DATA_KEY);

        return notifications;
    }
}
