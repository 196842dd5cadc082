/*
 * Declares four interfaces in the data-sync contracts namespace, none with members.
 */
#nullable disable
namespace Melvolin.Core.Domain.Contracts.DataSync;

public interface ISyncService
{
}

public interface ISyncRepository
{
}

public interface ISyncImportService
{
}

public interface IJsonDataFileProvider
{
}
