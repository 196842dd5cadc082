#nullable disable
using Melvolin.Core.Domain.Contracts.DataSync;

namespace Melvolin.Core.Api.Services.Sync;

public class SyncRepository : ISyncRepository
{
}

public class SyncImportService : ISyncImportService
{
}

/// <summary>
/// The JSON file of synchronisation data (setting "JsonFilePath", default data/syncinformation.json).
/// </summary>
public class JsonDataFileProvider(string path) : IJsonDataFileProvider
{
    public string FilePath { get; } = path;
}
