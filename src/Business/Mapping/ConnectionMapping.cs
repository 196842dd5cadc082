/*
 * Declares ConnectionMapping, a generic class over one type, with no members.
 */
#nullable disable
namespace Melvolin.Core.Business.Mapping;

public class ConnectionMapping<T>
{
}
