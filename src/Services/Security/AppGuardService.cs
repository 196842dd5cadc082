/*
 * Implements IAppGuardService and ISyncService but declares no members of its own.
 */
#nullable disable
using Melvolin.Core.Domain.Contracts.DataSync;
using Melvolin.Core.Domain.Services.Security;

namespace Melvolin.Core.Api.Services.Security;

public class AppGuardService : IAppGuardService, ISyncService
{
}
