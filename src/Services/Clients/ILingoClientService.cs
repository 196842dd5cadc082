#nullable disable
namespace Melvolin.Core.Api.Services.Clients;

/// <summary>
/// The lingo (translation key) service client; LingoTranslationJob resolves the concrete LingoClientService.
/// </summary>
public interface ILingoClientService
{
}
