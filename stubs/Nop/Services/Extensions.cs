// Stand-in for nopCommerce (Nop.Services): select lists built from enums.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static class Extensions
{
    /// <summary>Items of the enum (value = number, text = localized name)</summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>())
        {
            var number = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(number) == true)
                continue;

            // Without localization this stub shows the member's name as it is, where nopCommerce
            // splits it into words with CommonHelper.ConvertEnum.
            var text = localizationService is null ? value.ToString() : await localizationService.GetLocalizedEnumAsync(value);
            items.Add(new SelectListItem(text, number.ToString()));
        }

        object selectedValue = markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null;

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selectedValue);
    }
}
