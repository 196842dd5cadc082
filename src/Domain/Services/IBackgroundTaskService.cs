/*
 * Declares an empty service interface with no members to implement or call.
 */
#nullable disable
namespace Melvolin.Core.Domain.Services;

public interface IBackgroundTaskService
{
}
