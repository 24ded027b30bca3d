// Stand-in for nopCommerce (Nop.Data.Extensions): creates an entity's table from its properties.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    /// <summary>
    /// Has no entries for byte arrays or Guids, which nopCommerce's type map covers, so properties
    /// of those types get no column here.
    /// </summary>
    private static readonly Dictionary<Type, Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax>> _columnTypes = new()
    {
        [typeof(int)] = column => column.AsInt32(),
        [typeof(long)] = column => column.AsInt64(),
        [typeof(bool)] = column => column.AsBoolean(),
        [typeof(decimal)] = column => column.AsDecimal(18, 4),
        [typeof(DateTime)] = column => column.AsDateTime2(),
        [typeof(string)] = column => column.AsString(int.MaxValue)
    };

    /// <summary>
    /// Creates the table of the entity: "Id" identity primary key, the columns its NopEntityBuilder maps,
    /// then one column per remaining public read/write property of a simple type (enums are skipped)
    /// </summary>
    public static void TableFor<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
    {
        var type = typeof(TEntity);
        var table = (CreateTableExpressionBuilder)migration.Create.Table(NameCompatibilityManager.GetTableName(type));
        table.WithColumn(NameCompatibilityManager.GetColumnName(type, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

        var builderType = type.Assembly.GetTypes()
            .FirstOrDefault(candidate => !candidate.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(candidate));
        if (builderType is not null)
            ((IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(table);

        var mapped = table.Expression.Columns.Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.SetMethod?.IsPublic != true)
                continue;

            var nullableType = Nullable.GetUnderlyingType(property.PropertyType);
            if (!_columnTypes.TryGetValue(nullableType ?? property.PropertyType, out var asType))
                continue;

            var name = NameCompatibilityManager.GetColumnName(type, property.Name);
            if (!mapped.Add(name))
                continue;

            var column = asType(table.WithColumn(name));
            if (nullableType is not null || property.PropertyType == typeof(string))
                column.Nullable();
            else
                column.NotNullable();
        }
    }
}
