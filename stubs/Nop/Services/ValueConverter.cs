// Stand-in for nopCommerce (Nop.Services): text form of setting and generic attribute values.
using System.ComponentModel;
using System.Globalization;

namespace Nop.Services;

/// <summary>Converts values to and from the text they are stored as</summary>
public static class ValueConverter
{
    public static string ToText(object value) => value switch
    {
        null => null,
        string text => text,
        DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
        IEnumerable<string> items => string.Join(",", items),
        Enum item => item.ToString(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    public static object FromText(string text, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            type = underlying;
        }

        if (type == typeof(string))
            return text;
        if (type.IsAssignableFrom(typeof(List<string>)))
            return (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (string.IsNullOrEmpty(text))
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    public static T FromText<T>(string text) => (T)FromText(text, typeof(T));
}
