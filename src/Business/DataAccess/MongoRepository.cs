/*
 * Declares a generic repository interface and one class implementing it.
 */
#nullable disable
namespace Melvolin.Core.Business.DataAccess;

public interface IMongoRepository<TDocument>
{
}

public class MongoRepository<TDocument> : IMongoRepository<TDocument>
{
}
