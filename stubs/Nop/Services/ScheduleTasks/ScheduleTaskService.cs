// Stand-in for nopCommerce (Nop.Services.ScheduleTasks): scheduled tasks kept in memory; the host runs them.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>Work run by a scheduled task (ScheduleTask.Type names the implementing class)</summary>
public partial interface IScheduleTask
{
    Task ExecuteAsync();
}

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public partial class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    /// <summary>
    /// When several tasks share the type, this stub returns the first one in Table's order, while
    /// nopCommerce orders them by id descending and returns the last one inserted. The stub also
    /// trims the type and ignores case when comparing.
    /// </summary>
    public virtual Task<ScheduleTask> GetTaskByTypeAsync(string type)
        => Task.FromResult(string.IsNullOrWhiteSpace(type) ? null
            : _taskRepository.Table.FirstOrDefault(task => string.Equals(task.Type, type.Trim(), StringComparison.InvariantCultureIgnoreCase)));

    /// <summary>Tasks by id; disabled ones only when <paramref name="showHidden"/></summary>
    public virtual Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
        => _taskRepository.GetAllAsync(query => query.Where(task => showHidden || task.Enabled).OrderBy(task => task.Id));

    public virtual async Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;

        await _taskRepository.InsertAsync(task, false);
    }

    public virtual async Task UpdateTaskAsync(ScheduleTask task) => await _taskRepository.UpdateAsync(task, false);

    public virtual async Task DeleteTaskAsync(ScheduleTask task) => await _taskRepository.DeleteAsync(task, false);
}
