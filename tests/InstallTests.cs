/*
 * Checks the plugin's lifecycle inside the shared host. Each test reads state either straight from
 * the plugin's SQLite database (ReadTable) or through services resolved in a fresh scope
 * (host.InScopeAsync, WithPluginAsync). The host is shared by the whole collection, so tests that
 * change lasting state put it back. The uninstall test reinstalls the plugin, and the update test
 * ends on the current settings version. The schema check derives its expected columns from the
 * entity classes' public properties, so a new entity property needs a matching migration column.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;

namespace Gorgias.Tests;

/// <summary>
/// J1–J4 and the start of the plugin in the example host (issue 3): install, uninstall, update, configuration link,
/// the ping and the widget zones of the host pages
/// </summary>
[Collection("host")]
public class InstallTests(HostFixture host)
{
    /// <summary>
    /// Resource installed by the plugin. When the resource is missing, GetResourceAsync returns
    /// this key itself, which the uninstall test relies on.
    /// </summary>
    private const string ResourceKey = "Admin.MelveVo.Plugin.Misc.Gorgias.Card.Customer.GorgiasId";

    /// <summary>
    /// Columns (name, not null) of a table and the index names of the plugin's database, as SQLite reports them
    /// </summary>
    private (Dictionary<string, bool> Columns, List<string> Indexes) ReadTable(string table)
    {
        // Opens its own connection with the host's Plugins connection string, a temporary file set
        // by the fixture. This way the reads bypass the data layer and see what the migration
        // actually created.
        using var connection = new SqliteConnection(host.Services.GetRequiredService<IConfiguration>().GetConnectionString("Plugins"));
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT name, \"notnull\" FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        var columns = new Dictionary<string, bool>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                columns[reader.GetString(0)] = reader.GetInt64(1) == 1;

        // Reuses the command and its $table parameter. The sql IS NOT NULL condition drops the
        // indexes SQLite creates on its own for keys and unique constraints, which have no CREATE
        // statement, leaving only explicitly created indexes.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = $table AND sql IS NOT NULL";
        var indexes = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                indexes.Add(reader.GetString(0));

        return (columns, indexes);
    }

    /// <summary>
    /// The column (name, not null) of each mapped property of the entity: enum wrappers of *Id columns are not stored
    /// </summary>
    private static Dictionary<string, bool> MappedColumns<T>() => typeof(T).GetProperties()
        .Where(property => !property.PropertyType.IsEnum)
        .ToDictionary(property => property.Name,
            property => property.PropertyType != typeof(string) && Nullable.GetUnderlyingType(property.PropertyType) is null);

    private Task<T> WithPluginAsync<T>(Func<GorgiasPlugin, IServiceProvider, Task<T>> action) =>
        host.InScopeAsync(services => action(services.GetRequiredService<GorgiasPlugin>(), services));

    [Fact]
    public void MigrationCreatesTablesColumnsAndIndexes()
    {
        var sync = ReadTable("GorgiasCustomerSync");
        var log = ReadTable("GorgiasLog");

        // The expected not-null flag comes from the CLR type: a non-nullable value type such as
        // int means NOT NULL, while strings and Nullable<T> are nullable. Both sides are sorted by
        // name, so dictionary order does not affect the comparison.
        Assert.Equal(MappedColumns<GorgiasCustomerSync>().OrderBy(c => c.Key), sync.Columns.OrderBy(c => c.Key));
        Assert.Equal(MappedColumns<GorgiasLog>().OrderBy(c => c.Key), log.Columns.OrderBy(c => c.Key));
        // Index names are compared sorted, so an index added to or renamed in the migration needs
        // the same change here.
        Assert.Equal(new[] { "IX_ZENDATRA_GRG_CustomerSync_CustomerId", "IX_ZENDATRA_GRG_CustomerSync_Email", "IX_ZENDATRA_GRG_CustomerSync_StoreId_StatusId" },
            sync.Indexes.Order());
        Assert.Equal(new[] { "IX_ZENDATRA_GRG_Log_CreatedOnUtc", "IX_ZENDATRA_GRG_Log_CustomerId", "IX_ZENDATRA_GRG_Log_OrderId" },
            log.Indexes.Order());
    }

    [Fact]
    public async Task InstallSavesSettingsActivatesWidgetRegistersTaskAndResources()
    {
        await host.InScopeAsync<object>(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<GorgiasSettings>();
            // Install must fill both tokens with non-empty, different values.
            Assert.False(string.IsNullOrEmpty(settings.SidebarToken));
            Assert.False(string.IsNullOrEmpty(settings.ActionsToken));
            Assert.NotEqual(settings.SidebarToken, settings.ActionsToken);
            // 100 is the settings version that install writes; the update test expects older
            // versions to be raised to it.
            Assert.Equal(100, settings.Version);

            Assert.Contains(GorgiasDefaults.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

            // Install registers the sync task enabled, with a 600-second interval.
            var task = await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GorgiasDefaults.TaskType);
            Assert.Equal(600, task.Seconds);
            Assert.True(task.Enabled);

            Assert.Equal("Gorgias ID", await services.GetRequiredService<ILocalizationService>().GetResourceAsync(ResourceKey));
            return null;
        });
    }

    [Fact]
    public async Task UninstallRemovesEverythingItInstalled()
    {
        await host.InScopeAsync<object>(async services =>
        {
            var repository = services.GetRequiredService<IRepository<GenericAttribute>>();
            // One attribute uses the plugin's token key and one shares its suffix under another
            // prefix. This shows that uninstall deletes only its own keys.
            var token = new GenericAttribute { Key = "Gorgias.Token.Sidebar", KeyGroup = "Store", EntityId = 1, Value = "x" };
            var other = new GenericAttribute { Key = "Other.Token.Sidebar", KeyGroup = "Store", EntityId = 1, Value = "y" };
            await repository.InsertAsync(new[] { token, other }, false);
            return null;
        });

        await WithPluginAsync<object>(async (plugin, _) =>
        {
            await plugin.UninstallAsync();
            return null;
        });

        await host.InScopeAsync<object>(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<GorgiasSettings>();
            // Uninstall deletes the stored settings, so loading them gives a fresh object with a
            // null token.
            Assert.Null(settings.SidebarToken);
            Assert.DoesNotContain(GorgiasDefaults.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
            Assert.Null(await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GorgiasDefaults.TaskType));
            // Getting the key back shows that the resource was removed.
            Assert.Equal(ResourceKey, await services.GetRequiredService<ILocalizationService>().GetResourceAsync(ResourceKey));

            var keys = services.GetRequiredService<IRepository<GenericAttribute>>().Table.Select(a => a.Key).ToList();
            Assert.DoesNotContain("Gorgias.Token.Sidebar", keys);
            Assert.Contains("Other.Token.Sidebar", keys);
            return null;
        });

        //install again, as the host does, so that the other tests find the plugin installed
        await WithPluginAsync<object>(async (plugin, _) =>
        {
            await plugin.InstallAsync();
            return null;
        });
        // Confirms that reinstalling registered the schedule task again.
        Assert.NotNull(await host.InScopeAsync(services => services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GorgiasDefaults.TaskType)));
    }

    [Fact]
    public async Task UpdateUpgradesOldSettingsAndRefreshesResources()
    {
        // Stores the given settings version and overwrites the resource with other text. It then
        // runs UpdateAsync and returns the version and resource text left behind. Both calls pass
        // the same version strings, so they differ only in the stored settings version.
        async Task<(int Version, string Resource)> UpdateFromAsync(int version)
        {
            await host.SaveSettingsAsync(s => s.Version = version);
            return await WithPluginAsync(async (plugin, services) =>
            {
                var localization = services.GetRequiredService<ILocalizationService>();
                await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [ResourceKey] = "old text" });
                await plugin.UpdateAsync("1.00", "1.00");
                return ((await services.GetRequiredService<ISettingService>().LoadSettingAsync<GorgiasSettings>()).Version,
                    await localization.GetResourceAsync(ResourceKey));
            });
        }

        // From 50 the version is raised to 100, and from 100 it stays 100. In both cases the
        // changed text is replaced by the default, so resources are refreshed even when no
        // settings upgrade happens.
        Assert.Equal((100, "Gorgias ID"), await UpdateFromAsync(50));
        Assert.Equal((100, "Gorgias ID"), await UpdateFromAsync(100));
    }

    [Fact]
    public async Task ConfigurationUrlOpensTheConfigurePage()
    {
        var url = await WithPluginAsync((plugin, services) =>
        {
            //as inside a request of the host: the store location comes from it
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                Request = { Scheme = "http", Host = new HostString("localhost") }
            };
            return Task.FromResult(plugin.GetConfigurationPageUrl());
        });

        // Fetching the URL and finding the SidebarToken field proves the link reaches the settings
        // form, not only that the string is built right.
        Assert.Equal("http://localhost/Admin/GorgiasSettings/Configure", url);
        var response = await host.CreateClient().GetAsync(url);
        Assert.Equal(200, (int)response.StatusCode);
        Assert.Contains("SidebarToken", await response.Content.ReadAsStringAsync());
    }
}
