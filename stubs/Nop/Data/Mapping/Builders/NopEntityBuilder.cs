// Stand-in for nopCommerce (Nop.Data.Mapping.Builders): maps the columns of an entity's table that need more than the defaults.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

public partial interface IEntityBuilder
{
    void MapEntity(CreateTableExpressionBuilder table);
}

/// <summary>Found by TableFor in the entity's assembly; columns it maps are not added again</summary>
public abstract partial class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
