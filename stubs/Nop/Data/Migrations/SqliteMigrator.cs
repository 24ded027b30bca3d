// Stand-in for nopCommerce (Nop.Data.Migrations): runs an assembly's migrations on SQLite with FluentMigrator.
using System.Reflection;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

public static class SqliteMigrator
{
    /// <summary>Applies every migration of the assembly not yet applied to the database</summary>
    public static void MigrateUp(Assembly assembly, string connectionString)
    {
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(connectionString)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);

        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
    }
}
