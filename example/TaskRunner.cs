using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.ScheduleTasks;

namespace Example;

/// <summary>
/// Runs the enabled schedule tasks on their period, as nopCommerce's task manager does
/// </summary>
public class TaskRunner(IServiceProvider services, IConfiguration configuration) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var check = TimeSpan.FromSeconds(configuration.GetValue("TaskRunner:CheckSeconds", 30));
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunDueTasksAsync(DateTime.UtcNow);
            await Task.Delay(check, stoppingToken).ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// Runs every enabled task whose period has passed since its last start
    /// </summary>
    public async Task RunDueTasksAsync(DateTime utcNow)
    {
        using var scope = services.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        foreach (var task in await taskService.GetAllTasksAsync())
            if (task.Enabled && (task.LastStartUtc is null || task.LastStartUtc.Value.AddSeconds(task.Seconds) <= utcNow))
                await RunAsync(task);
    }

    /// <summary>
    /// Runs one task in its own scope and records its start, end and success
    /// </summary>
    public async Task RunAsync(ScheduleTask task)
    {
        using var scope = services.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(type => type is not null);
        task.LastStartUtc = DateTime.UtcNow;
        try
        {
            if (type is not null)
            {
                await ((IScheduleTask)scope.ServiceProvider.GetRequiredService(type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
        }
        catch (Exception exception)
        {
            await scope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync($"Task {task.Name} failed: {exception.Message}", exception);
            if (task.StopOnError)
                task.Enabled = false;
        }
        task.LastEndUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
    }
}
