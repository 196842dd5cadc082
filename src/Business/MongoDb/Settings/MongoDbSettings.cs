/*
 * Holds a connection string and database name behind a settings interface.
 */
#nullable disable
namespace Melvolin.Core.Business.MongoDb.Settings;

public interface IMongoDbSettings
{
}

public class MongoDbSettings : IMongoDbSettings
{
    public string ConnectionString { get; set; }
    public string DatabaseName { get; set; }
}
