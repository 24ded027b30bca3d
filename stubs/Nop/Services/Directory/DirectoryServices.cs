// Stand-in for nopCommerce (Nop.Services.Directory): countries, states and currencies, in memory.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);
}

public partial class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);
}

public partial interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
}

public partial class StateProvinceService : IStateProvinceService
{
    private readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    public virtual Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => _stateProvinceRepository.GetByIdAsync(stateProvinceId);
}

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    /// <summary>Amount in the currency of <paramref name="exchangeRate"/>: amount × rate</summary>
    decimal ConvertCurrency(decimal amount, decimal exchangeRate);
}

public partial class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

    public virtual Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        => Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
            : _currencyRepository.Table.FirstOrDefault(currency => string.Equals(currency.CurrencyCode, currencyCode, StringComparison.InvariantCultureIgnoreCase)));

    public virtual decimal ConvertCurrency(decimal amount, decimal exchangeRate) => amount * exchangeRate;
}
