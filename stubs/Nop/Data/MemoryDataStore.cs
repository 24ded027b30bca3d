// Stand-in for nopCommerce (Nop.Data): the database, kept in memory (one list per entity type).
using System.Collections.Concurrent;
using Nop.Core;

namespace Nop.Data;

public partial class MemoryDataStore
{
    private sealed class EntityTable
    {
        public readonly List<BaseEntity> Rows = new();
        public int LastId;
    }

    private readonly ConcurrentDictionary<Type, EntityTable> _tables = new();

    private EntityTable GetTable<TEntity>() => _tables.GetOrAdd(typeof(TEntity), _ => new EntityTable());

    /// <summary>Copy of the list of stored entities</summary>
    public virtual IList<TEntity> GetAll<TEntity>() where TEntity : BaseEntity
    {
        var table = GetTable<TEntity>();
        lock (table)
            return table.Rows.Cast<TEntity>().ToList();
    }

    /// <summary>Stores the entity and gives it the next id</summary>
    public virtual void Insert<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        var table = GetTable<TEntity>();
        lock (table)
        {
            entity.Id = ++table.LastId;
            table.Rows.Add(entity);
        }
    }

    /// <summary>Replaces the stored entity of the same id</summary>
    public virtual void Update<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        var table = GetTable<TEntity>();
        lock (table)
        {
            var index = table.Rows.FindIndex(row => row.Id == entity.Id);
            if (index < 0)
                throw new NopException($"{typeof(TEntity).Name} #{entity.Id} is not stored.");

            table.Rows[index] = entity;
        }
    }

    /// <summary>Removes the entities matching the predicate; returns how many</summary>
    public virtual int Delete<TEntity>(Func<TEntity, bool> predicate) where TEntity : BaseEntity
    {
        var table = GetTable<TEntity>();
        lock (table)
            return table.Rows.RemoveAll(row => predicate((TEntity)row));
    }
}
