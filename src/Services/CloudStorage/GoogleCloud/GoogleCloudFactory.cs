/*
 * Implements the empty IGoogleCloudFactory contract and adds no members of its own.
 */
#nullable disable
using Melvolin.Core.Domain.Services.Google;

namespace Melvolin.Core.Api.Services.CloudStorage.GoogleCloud;

public class GoogleCloudFactory : IGoogleCloudFactory
{
}
