#nullable disable
namespace Melvolin.Core.Common.Constants;

public static class Validate
{
    public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);

    public static void ThrowIfNull(object value, string name)
    {
        if (value == null) throw new ArgumentNullException(name);
    }

    public static void ThrowIfNullArgument(object value, string name) => ThrowIfNull(value, name);

    /// <summary>
    /// The value itself, or ArgumentException when it is null or empty.
    /// </summary>
    public static string ThrowIfNullOrEmpty(this string value, string name) =>
        string.IsNullOrEmpty(value) ? throw new ArgumentException($"{name} is required.", name) : value;
}
