#nullable disable
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.Base;

namespace Melvolin.Core.Domain.Extensions;

public static class JsonStoreExtensions
{
    /// <summary>
    /// The model as a JsonStore of TEntity; isdeep keeps nested objects and collections.
    /// </summary>
    public static JsonStore ToJsonStoreObject<TEntity>(this object model, bool isdeep) => new()
    {
        EntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
        Data = model.Serialize(isdeep)
    };

    public static IJsonFetch ToJsonFetch(this IBaseEntity entity) => new JsonFetch
    {
        EntityType = entity.GetType().AssemblyQualifiedNameWithNoVersion(),
        EntityId = entity.Id
    };
}
