#nullable disable
using System.Globalization;
using Newtonsoft.Json;

namespace Melvolin.Core.Common.Extensions;

public static class StringExtensions
{
    public static T Deserialize<T>(this string json, bool throwException = false) =>
        (T)json.Deserialize(typeof(T), throwException);

    /// <summary>
    /// Reads JSON with Newtonsoft.Json; unreadable text gives null unless throwException is set.
    /// </summary>
    public static object Deserialize(this string json, Type type, bool throwException = false)
    {
        try
        {
            return JsonConvert.DeserializeObject(json, type);
        }
        catch (JsonException) when (!throwException)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    public static decimal ConvertToDecimal(this string value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
