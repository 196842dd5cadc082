/*
 * Holds plain data carriers for state-machine work: a completion status, the data that starts a
 * requisite state machine through IRequisiteInitialize, and a job model that meets IInitializeJob.
 */
#nullable disable
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Entities.JobManagement;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;

namespace Melvolin.Core.Component.Models.StateMachine;

public class StateMachineStatus
{
    public bool IsSuccessfullyCompleted { get; set; }
    public bool StateMachineInstance { get; set; }
}

public class RequisiteInitializeModel : IRequisiteInitialize
{
    public Guid ActivityId { get; set; }
    public Guid EventId { get; set; }
    public Guid CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
    public string ModelType { get; set; }
    public string EntityType { get; set; }
    public string ModelData { get; set; }
    public List<ActivityVariableCommonDto> Variables { get; set; }
    public StateCode StateCode { get; set; }
    public bool IsInitial { get; set; }
}

/// <summary>
/// JobCommon already supplies the Id, CorrelationId, TrackingNumber, ActivityId and EventId that
/// IInitializeJob asks for, so only AddJob is added here.
/// </summary>
public class InitializeJobModel : JobCommon, IInitializeJob
{
    public bool AddJob { get; set; }
}
