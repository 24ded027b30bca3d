// Stand-in for nopCommerce (Nop.Services.Catalog): products, price rounding and price formatting, in memory.
using System.Globalization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Directory;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    /// <summary>SKU of the product (attribute combinations are not kept by the stand-in)</summary>
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);
}

public partial class ProductService : IProductService
{
    private readonly IRepository<Product> _productRepository;

    public ProductService(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    public virtual Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => _productRepository.GetByIdsAsync(productIds ?? []);

    public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        return Task.FromResult(product.Sku ?? string.Empty);
    }
}

public partial interface IPriceCalculationService
{
    /// <summary>Value rounded to 2 decimals (away from zero)</summary>
    Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
}

public partial class PriceCalculationService : IPriceCalculationService
{
    /// <summary>
    /// Ignores currency and always rounds to cents, while nopCommerce rounds by the currency's
    /// rounding type, or the working currency's when none is given.
    /// </summary>
    public virtual Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
        => Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
}

public partial interface IPriceFormatter
{
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency);
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId);
}

public partial class PriceFormatter : IPriceFormatter
{
    private readonly ICurrencyService _currencyService;

    public PriceFormatter(ICurrencyService currencyService)
    {
        _currencyService = currencyService;
    }

    /// <summary>Amount with 2 decimals, in the currency's display culture, else followed by its code</summary>
    public virtual Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency)
    {
        price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
        if (!showCurrency || targetCurrency is null)
            return Task.FromResult(price.ToString("N2", CultureInfo.InvariantCulture));

        if (!string.IsNullOrEmpty(targetCurrency.DisplayLocale))
        {
            try
            {
                return Task.FromResult(price.ToString("C2", CultureInfo.GetCultureInfo(targetCurrency.DisplayLocale)));
            }
            catch (CultureNotFoundException)
            {
                //falls back to the currency code below
            }
        }

        return Task.FromResult($"{price.ToString("N2", CultureInfo.InvariantCulture)} {targetCurrency.CurrencyCode}".Trim());
    }

    /// <summary>
    /// Ignores showTax and languageId, while nopCommerce can add a localized tax suffix to the
    /// formatted price.
    /// </summary>
    public virtual async Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId)
    {
        var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode)
            ?? new Currency { CurrencyCode = currencyCode };

        return await FormatPriceAsync(price, showCurrency, currency);
    }
}
