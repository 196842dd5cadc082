/*
 * Declares IJsonStoreConverter, an interface with no members.
 */
#nullable disable
namespace Melvolin.Core.Domain.Interfaces.Serialization;

public interface IJsonStoreConverter
{
}
