/*
 * Declares DefaultJsonStoreConverter, an IJsonStoreConverter implementation with no members of its
 * own.
 */
#nullable disable
using Melvolin.Core.Domain.Interfaces.Serialization;

namespace Melvolin.Core.Business.Services;

public class DefaultJsonStoreConverter : IJsonStoreConverter
{
}
