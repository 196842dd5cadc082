#nullable disable
namespace Melvolin.Core.Common.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The exception as a plain object that serializes: its type, message and inner exception.
    /// </summary>
    public static object ToException(this Exception exception) => exception == null ? null : new
    {
        Type = exception.GetType().FullName,
        exception.Message,
        InnerException = exception.InnerException.ToException()
    };
}
