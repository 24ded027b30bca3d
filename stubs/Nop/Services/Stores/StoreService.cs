// Stand-in for nopCommerce (Nop.Services.Stores): stores, in memory.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial interface IStoreService
{
    /// <summary>All stores, by id</summary>
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public partial class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    /// <summary>
    /// Orders by id only; nopCommerce orders stores by display order, then by id.
    /// </summary>
    public virtual Task<IList<Store>> GetAllStoresAsync() => _storeRepository.GetAllAsync(query => query.OrderBy(store => store.Id));

    public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
}
