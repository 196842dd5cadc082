/*
 * Declares the bus contracts for state-machine requests and their results. Every interface except
 * ITransactionStatusTransition carries a CorrelationId, which MassTransit state machines use to
 * pick the instance a message belongs to. The members are read-only, so a publisher supplies
 * values through an object whose property names match. ActivityInquiryResponse returns a success
 * flag and a message under the same CorrelationId.
 */
#nullable disable
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Models.ModelCollection;
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Component.Contracts;

// The requests the controllers send to the state-management service's state machines.

public interface IActivityInquiry
{
    Guid CorrelationId { get; }
    List<Guid> ActivityIds { get; }
}

public interface IActivitySchedule
{
    Guid CorrelationId { get; }
    Guid ActivityId { get; }
    DateTime StartDateTime { get; }
}

public interface IInitializeLiveInstance
{
    Guid CorrelationId { get; }
    int ConsentKey { get; }
    string ModelType { get; }
    string ModelData { get; }
    string EntityType { get; }
    string EntityData { get; }
    List<FutureBuilderCommonDto> Futures { get; }
}

public interface ITransactionStatusTransition
{
    /// <summary>
    /// This contract has no CorrelationId. Its request is identified by the consent key, plus
    /// whichever of tracking number, activity and event are set.
    /// </summary>
    int ConsentKey { get; }
    Guid? TrackingNumber { get; }
    Guid? ActivityId { get; }
    Guid? EventId { get; }
    StatusModelType UseModel { get; }
}

public interface IInitializeEvent
{
    Node Root { get; }
    DateTime? StartDateTime { get; }
    /// <summary>
    /// Nullable here, whereas IUpdateChildState requires a parent id.
    /// </summary>
    Guid? ParentCorrelationId { get; }
    Guid CorrelationId { get; }
    CsmState State { get; }
    bool ScheduleJobs { get; }
    bool IsRootJobExists { get; }
}

public interface IInitializeChildState
{
    Guid? ParentCorrelationId { get; }
    Guid CorrelationId { get; }
    CsmState State { get; }
    bool IsCompleted { get; }
}

public interface IUpdateChildState
{
    /// <summary>
    /// Required, unlike in IInitializeChildState, so an update always names its parent instance.
    /// </summary>
    Guid ParentCorrelationId { get; }
    Guid CorrelationId { get; }
    CsmState State { get; }
    bool IsCompleted { get; }
}

/// <summary>
/// The answer of a state machine to an inquiry, a schedule change or a start.
/// </summary>
public class ActivityInquiryResponse
{
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// Together with Message, this reports the outcome of the request that the CorrelationId names.
    /// </summary>
    public bool IsSuccessfullyCompleted { get; set; }
    public string Message { get; set; }
}

public class FutureResult
{
}
