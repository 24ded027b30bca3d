using MelveVo.Plugin.Misc.Gorgias.Services;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.Gorgias;

/// <summary>
/// Represents the schedule task that syncs the queued customers to Gorgias and cleans up the old log entries
/// </summary>
public class GorgiasTask : IScheduleTask
{
    #region Fields

    private readonly IGorgiasLogService _logService;
    private readonly IGorgiasService _gorgiasService;

    #endregion

    #region Ctor

    public GorgiasTask(IGorgiasLogService logService, IGorgiasService gorgiasService)
    {
        _logService = logService;
        _gorgiasService = gorgiasService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes the task
    /// </summary>
    public async Task ExecuteAsync()
    {
        await _gorgiasService.SyncCustomersAsync();
        await _logService.DeleteOldRecordsAsync();
    }

    #endregion
}
