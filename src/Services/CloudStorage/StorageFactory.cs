#nullable disable
namespace Melvolin.Core.Api.Services.CloudStorage;

/// <summary>
/// Registered as a singleton by MelvolinStorageServices; storage services log under its category.
/// </summary>
public interface IStorageFactory
{
}

public class StorageFactory : IStorageFactory
{
}
