#nullable disable
namespace Melvolin.Core.Common.Constants;

public static class Validate
{
    public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);

    public static void ThrowIfNull(object value, string name)
    {
        if (value == null) throw new ArgumentNullException(name);
    }
}
