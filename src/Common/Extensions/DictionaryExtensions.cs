#nullable disable
namespace Melvolin.Core.Common.Extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// The key's value as a Guid; false when the key is missing or its value is no Guid.
    /// </summary>
    public static bool TryGetValue(this IDictionary<string, object> dictionary, string key, out Guid value)
    {
        value = Guid.Empty;
        return dictionary.TryGetValue(key, out var found) && Guid.TryParse(found?.ToString(), out value);
    }
}
