#nullable disable
namespace Melvolin.Core.Common.Constants;

/// <summary>
/// The extension form of Validate.IsNullOrEmpty, which has to stay a plain static method
/// (callers import it with <c>using static</c>).
/// </summary>
public static class ValidateExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
