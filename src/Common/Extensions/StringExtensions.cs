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

    public static Guid ConvertToGuid(this string value) => Guid.TryParse(value, out var result) ? result : Guid.Empty;

    public static int ConvertToInt(this string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// The text with its first letter in lower case ("ConsentKey" gives "consentKey").
    /// </summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
}
