// Stand-in for nopCommerce (Nop.Data): access to the stored entities of one type.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>Query over the stored entities (a snapshot taken when read)</summary>
    IQueryable<TEntity> Table { get; }

    /// <summary>Entity by id; null when absent, null or 0</summary>
    Task<TEntity> GetByIdAsync(int? id);

    /// <summary>Entities by ids, in the order of the ids (missing ones left out)</summary>
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    /// <summary>All entities, optionally filtered and ordered by <paramref name="func"/></summary>
    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

    /// <summary>Deletes the entities matching the predicate (no events); returns how many</summary>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
