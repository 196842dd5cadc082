#nullable disable
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;

namespace Melvolin.Core.Component.StateMachines;

/// <summary>
/// The state a custom state machine is in.
/// </summary>
public class CsmState
{
    public string CurrentState { get; set; }
}

/// <summary>
/// Starts the requisite (approval) state machine of a posted model.
/// </summary>
public interface IRequisiteInitialize
{
    Guid ActivityId { get; }
    Guid EventId { get; }
    Guid CorrelationId { get; }
    Guid? TrackingNumber { get; }
    string ModelType { get; }
    string EntityType { get; }
    string ModelData { get; }
    List<ActivityVariableCommonDto> Variables { get; }
    StateCode StateCode { get; }
    bool IsInitial { get; }
}

/// <summary>
/// Starts the job of an activity.
/// </summary>
public interface IInitializeJob
{
    Guid Id { get; }
    Guid? CorrelationId { get; }
    Guid? TrackingNumber { get; }
    Guid? ActivityId { get; }
    Guid? EventId { get; }
    bool AddJob { get; }
}
