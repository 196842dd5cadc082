/*
 * Declares an empty contract with no members, which GoogleCloudFactory implements.
 */
#nullable disable
namespace Melvolin.Core.Domain.Services.Google;

public interface IGoogleCloudFactory
{
}
