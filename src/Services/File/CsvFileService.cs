/*
 * Pairs the empty ICsvFileService contract with CsvFileService, which declares no members.
 */
#nullable disable
namespace Melvolin.Core.Api.Services.File;

public interface ICsvFileService
{
}

public class CsvFileService : ICsvFileService
{
}
