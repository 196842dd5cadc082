#nullable disable
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Models;

/// <summary>
/// A message routed by the consent key of the service that takes it.
/// </summary>
public class Model
{
    public int ConsentKey { get; set; }
}

/// <summary>
/// A model for another service: how to run it (ExecutionType) and its data as JSON with the
/// assembly-qualified names of its model and entity types.
/// </summary>
public class SubModel : Model
{
    public Guid Id { get; set; }
    public ModelExecutionType ExecutionType { get; set; }
    public DBOperationType OperationType { get; set; }
    public string ModelAPI { get; set; }
    public string ModelType { get; set; }
    public string ModelData { get; set; }
    public string EntityType { get; set; }
    public string EntityData { get; set; }
    public bool? IsRequisite { get; set; }
    public List<FutureBuilderCommonDto> Futures { get; set; } = [];
}

public class PayloadBoxModel
{
    public Guid CorrelationId { get; set; }
    public string EntityType { get; set; }
    public string ModelType { get; set; }
    public string ModelData { get; set; }
    public List<FutureBuilderCommonDto> Futures { get; set; } = [];
}

public class PayloadBoxModel<TModel> : PayloadBoxModel
{
    public TModel Model { get; set; }
}

/// <summary>
/// Moves a transaction along its route; published with its consent key as a header.
/// </summary>
public class TransitRouteModel : ITransitRoute
{
    public int ConsentKey { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
}
