#nullable disable
using Melvolin.Core.Common.Services;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;

namespace Melvolin.Core.Domain.Contracts;

public interface IMessage
{
    bool IsSuccessfullyCompleted { get; }
}

public interface IRequestStatus
{
    bool IsSuccessfullyCompleted { get; }
}

public class RequestStatus : IMessage, IRequestStatus
{
    public bool IsSuccessfullyCompleted { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// A status that carries the state it reports on.
/// </summary>
public class RequestStatus<T> : RequestStatus
{
    public T Data { get; set; }
}

public class MessageStatus
{
    public bool IsSuccessfullyCompleted { get; set; }
    public string Message { get; set; }

    public void ToError() => IsSuccessfullyCompleted = false;
}

/// <summary>
/// The activities of one itinerary that run as one group of jobs.
/// </summary>
public class JobGroup
{
    public Guid ItineraryId { get; set; }
    public List<RoutingSlipDetailCommonDto> Activities { get; set; }
}

public interface IJsonStore
{
}

/// <summary>
/// A record published as JSON for the services that keep a copy of it: the entity type it maps to,
/// the data, and the operation to apply to the rows the filter selects.
/// </summary>
public class JsonStore : IJsonStore
{
    public string EntityType { get; set; }
    public string Data { get; set; }
    public DBOperationType OperationType { get; set; }
    public MappingType MappingType { get; set; }
    public bool ProcessPropertyTransformation { get; set; }
    public List<FilterColumn> Filter { get; set; } = [];
}

/// <summary>
/// The base of a contract model: which contract, for which transaction, for which projects.
/// </summary>
public class ContractBase
{
    public int ContractApiKey { get; set; }
    public Guid TransactionId { get; set; }
    public HashSet<ProjectInformation> ProjectInformation { get; set; }
}

/// <summary>
/// A contract the using service registers: its key, its model type (a ContractBase) and the
/// properties copied back from the filled model onto the entity.
/// </summary>
public class ContractMetaData
{
    public int ContractApiKey { get; set; }
    public Type ContractModel { get; set; }
    public List<string> ContractProperties { get; set; } = [];
}

public record ProjectInformation
{
    public string Name { get; set; }
    public string BaseUrl { get; set; }
}
