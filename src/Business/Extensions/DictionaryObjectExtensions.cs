#nullable disable
using System.Reflection;
using System.Text.Json;

namespace Melvolin.Core.Business.Extensions;

public static class DictionaryObjectExtensions
{
    /// <summary>
    /// Sets each writable property of target that a key names (in any case when ignoreCase is set)
    /// to the key's value, converted through JSON when it is not of the property's type.
    /// </summary>
    public static void ToObject(this IDictionary<string, object> source, object target, bool ignoreCase)
    {
        var flags = BindingFlags.Public | BindingFlags.Instance | (ignoreCase ? BindingFlags.IgnoreCase : 0);
        foreach (var (key, value) in source)
        {
            var property = target.GetType().GetProperty(key, flags);
            if (property == null || !property.CanWrite) continue;
            property.SetValue(target, value == null || property.PropertyType.IsInstanceOfType(value)
                ? value
                : JsonSerializer.Deserialize(JsonSerializer.Serialize(value), property.PropertyType, JsonSerializerOptions.Web));
        }
    }
}
