/*
 * Declares an empty contract that AppGuardService implements alongside ISyncService.
 */
#nullable disable
namespace Melvolin.Core.Domain.Services.Security;

public interface IAppGuardService
{
}
