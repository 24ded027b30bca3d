/*
 * Exercises the plugin's log service in the shared host. One test writes an entry at every level
 * under each log mode and reads back which ones were stored. The other seeds back-dated entries
 * through the repository and runs the retention cleanup. Each run tags its messages with a fresh
 * GUID, so entries from other tests never match its search.
 */
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;

namespace Gorgias.Tests;

/// <summary>
/// The rules of the plugin's log service: the log mode filter and the retention cleanup
/// </summary>
[Collection("host")]
public class LogServiceTests(HostFixture host)
{
    [Fact]
    public async Task LogModeKeepsOnlyTheLevelsItAllows()
    {
        var kept = new Dictionary<IntegrationLogMode, GorgiasLogLevel[]>();
        foreach (var mode in Enum.GetValues<IntegrationLogMode>())
        {
            // The settings are built in memory, not saved, because LogAsync receives the settings
            // it filters by as an argument.
            var settings = new GorgiasSettings { LogMode = mode };
            kept[mode] = await host.InScopeAsync(async services =>
            {
                var logService = services.GetRequiredService<IGorgiasLogService>();
                var text = $"log mode {mode} {Guid.NewGuid():N}";
                foreach (var level in Enum.GetValues<GorgiasLogLevel>())
                    await logService.LogAsync(settings, 1, GorgiasLogType.Other, level, $"{text} {level}");

                return (await logService.SearchAsync(searchText: text)).Select(log => log.LogLevel).Order().ToArray();
            });
        }

        // Order() sorts by enum value, so expected arrays are in enum order. Each stricter mode
        // keeps a subset of the levels the looser one keeps.
        Assert.Equal(new[] { GorgiasLogLevel.Success, GorgiasLogLevel.Warning, GorgiasLogLevel.Error }, kept[IntegrationLogMode.All]);
        Assert.Equal(new[] { GorgiasLogLevel.Warning, GorgiasLogLevel.Error }, kept[IntegrationLogMode.WarningsAndErrors]);
        Assert.Equal(new[] { GorgiasLogLevel.Error }, kept[IntegrationLogMode.ErrorsOnly]);
    }

    [Fact]
    public async Task DeleteOldRecordsKeepsEntriesWithinRetentionAndAllWhenItIsZero()
    {
        async Task<int[]> CleanUpAsync(int retentionDays, params int[] ageDays)
        {
            // The cleanup reads retention from the saved settings, so it is saved before the new
            // scope runs DeleteOldRecordsAsync.
            await host.SaveSettingsAsync(s => s.LogRetentionDays = retentionDays);
            return await host.InScopeAsync(async services =>
            {
                var repository = services.GetRequiredService<IRepository<GorgiasLog>>();
                var text = $"retention {Guid.NewGuid():N}";
                foreach (var age in ageDays)
                {
                    // Each entry is dated the given number of days in the past.
                    await repository.InsertAsync(new GorgiasLog
                    {
                        StoreId = 1, LogType = GorgiasLogType.Other, LogLevel = GorgiasLogLevel.Error,
                        Message = $"{text} {age}", CreatedOnUtc = DateTime.UtcNow.AddDays(-age)
                    }, false);
                }

                await services.GetRequiredService<IGorgiasLogService>().DeleteOldRecordsAsync();
                // Ages of the surviving entries are recomputed from their stored timestamps and
                // rounded to whole days.
                return repository.Table.Where(log => log.Message.StartsWith(text)).AsEnumerable()
                    .Select(log => (int)Math.Round((DateTime.UtcNow - log.CreatedOnUtc).TotalDays)).Order().ToArray();
            });
        }

        // With 30 days, the entries aged 0 and 29 stay while 31 and 400 are removed. With 0,
        // nothing is removed, not even the 400-day-old entry.
        Assert.Equal(new[] { 0, 29 }, await CleanUpAsync(30, 0, 29, 31, 400));
        Assert.Equal(new[] { 0, 400 }, await CleanUpAsync(0, 0, 400));

        // Restores the 30-day retention for the later tests in the collection.
        await host.SaveSettingsAsync(s => s.LogRetentionDays = 30);
    }
}
