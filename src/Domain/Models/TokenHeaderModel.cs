#nullable disable
namespace Melvolin.Core.Domain.Models;

/// <summary>
/// The token header handed to a cloud storage provider; the service-account provider reads its key from settings instead.
/// </summary>
public class TokenHeaderModel
{
}
