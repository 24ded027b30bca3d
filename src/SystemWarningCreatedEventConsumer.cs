using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.Gorgias;

/// <summary>
/// Represents event consumer
/// </summary>
public class SystemWarningCreatedEventConsumer
    : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    /// <summary>
    /// Handle system warning created event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// </returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        eventMessage.SystemWarnings.Add(new()
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{GorgiasDefaults.SystemName} Plugin -\n{message}",
            DontEncode = true
        });
    }
}
