// Stand-in for nopCommerce (Nop.Services.Common): addresses and generic attributes (values attached to any
// entity: KeyGroup = entity type name), in memory.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public partial class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
}

public partial interface IGenericAttributeService
{
    /// <summary>Value of the entity's attribute in the store; <paramref name="defaultValue"/> when absent</summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    /// <summary>Stores the value; an empty or null value removes the attribute</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public partial class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    protected virtual GenericAttribute Find(BaseEntity entity, string key, int storeId)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var keyGroup = entity.GetType().Name;
        return _genericAttributeRepository.Table.FirstOrDefault(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup
            && attribute.StoreId == storeId && string.Equals(attribute.Key, key, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        // A null entity gives defaultValue in this stub, unlike nopCommerce, which throws
        // ArgumentNullException.
        var attribute = entity is null ? null : Find(entity, key, storeId);
        return Task.FromResult(attribute is null || string.IsNullOrEmpty(attribute.Value) ? defaultValue : ValueConverter.FromText<TPropType>(attribute.Value));
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var attribute = Find(entity, key, storeId);
        var text = ValueConverter.ToText(value);

        if (string.IsNullOrEmpty(text))
        {
            if (attribute is not null)
                await _genericAttributeRepository.DeleteAsync(attribute);
        }
        else if (attribute is null)
            await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
        else
        {
            attribute.Value = text;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
    }
}
