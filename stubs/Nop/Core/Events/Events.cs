// Stand-in for nopCommerce (Nop.Core.Events): the event publisher (implemented in Nop.Services) and entity events.
namespace Nop.Core.Events;

public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent eventMessage);
}

public partial class EntityInsertedEvent<T> where T : BaseEntity
{
    public EntityInsertedEvent(T entity) => Entity = entity;

    public T Entity { get; }
}

public partial class EntityUpdatedEvent<T> where T : BaseEntity
{
    public EntityUpdatedEvent(T entity) => Entity = entity;

    public T Entity { get; }
}

public partial class EntityDeletedEvent<T> where T : BaseEntity
{
    public EntityDeletedEvent(T entity) => Entity = entity;

    public T Entity { get; }
}
