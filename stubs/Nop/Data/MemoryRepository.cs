// Stand-in for nopCommerce (Nop.Data): the repository over the in-memory store, publishing entity events.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Events;

namespace Nop.Data;

public partial class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly MemoryDataStore _store;
    private readonly IEventPublisher _eventPublisher;

    public MemoryRepository(MemoryDataStore store, IEventPublisher eventPublisher)
    {
        _store = store;
        _eventPublisher = eventPublisher;
    }

    public virtual IQueryable<TEntity> Table => _store.GetAll<TEntity>().AsQueryable();

    public virtual Task<TEntity> GetByIdAsync(int? id)
    {
        if (!id.HasValue || id == 0)
            return Task.FromResult<TEntity>(null);

        return Task.FromResult(Table.FirstOrDefault(entity => entity.Id == id.Value));
    }

    public virtual Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        var byId = Table.Where(entity => ids.Contains(entity.Id)).ToDictionary(entity => entity.Id);
        IList<TEntity> result = ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        return Task.FromResult(result);
    }

    public virtual Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
    {
        IList<TEntity> result = (func is null ? Table : func(Table)).ToList();
        return Task.FromResult(result);
    }

    public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        _store.Insert(entity);
        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
    }

    public virtual async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        // Inserts the entities one at a time with no transaction, so if one fails the earlier ones
        // stay stored; nopCommerce bulk-inserts the list inside a transaction.
        foreach (var entity in entities)
            await InsertAsync(entity, publishEvent);
    }

    public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        _store.Update(entity);
        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
    }

    public virtual async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities)
            await UpdateAsync(entity, publishEvent);
    }

    public virtual async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Always removes the row, while nopCommerce's repository marks an ISoftDeletedEntity as
        // deleted and updates it instead.
        _store.Delete<TEntity>(row => row.Id == entity.Id);
        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    public virtual async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities.ToList())
            await DeleteAsync(entity, publishEvent);
    }

    public virtual Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        => Task.FromResult(_store.Delete(predicate.Compile()));
}
