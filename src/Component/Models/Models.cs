#nullable disable
using Melvolin.Core.Component.Contracts;
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Component.Models;

public class ActivityInquiryModel : IActivityInquiry
{
    public Guid CorrelationId { get; set; }
    public List<Guid> ActivityIds { get; set; } = [];
}

public class ActivityScheduleModel : IActivitySchedule
{
    public Guid CorrelationId { get; set; }
    public Guid ActivityId { get; set; }
    public DateTime StartDateTime { get; set; }
}

/// <summary>
/// Starts a live instance of a custom state machine for a model (mapped from SubModel: CorrelationId is its Id).
/// </summary>
public class CustomStateModel : IInitializeLiveInstance
{
    public Guid CorrelationId { get; set; }
    public int ConsentKey { get; set; }
    public string ModelType { get; set; }
    public string ModelData { get; set; }
    public string EntityType { get; set; }
    public string EntityData { get; set; }
    public List<FutureBuilderCommonDto> Futures { get; set; } = [];
}

/// <summary>
/// A custom state machine to start over the plan under Root, as the child of ParentCorrelationId if given.
/// </summary>
public class CSMModel
{
    public Node Root { get; set; }
    public DateTime? StartDateTime { get; set; }
    public Guid? ParentCorrelationId { get; set; }
    public Guid CorrelationId { get; set; }
    public CsmState State { get; set; }
    public bool ScheduleJobs { get; set; }
    public bool IsRootJobExists { get; set; }
}

public class UpdateChildState
{
    public Guid ParentCorrelationId { get; set; }
    public Guid CorrelationId { get; set; }
    public CsmState State { get; set; }
    public bool IsCompleted { get; set; }
}

/// <summary>
/// A model with its future: the root future builder and, per sub-future, its groups of jobs.
/// </summary>
public class FutureModel
{
    public Guid CorrelationId { get; set; }
    public string ModelType { get; set; }
    public string Model { get; set; }
    public FutureBuilderCommonDto Future { get; set; }
    public List<SubFutureModel> SubFutures { get; set; } = [];
}

public class SubFutureModel
{
    public List<JobGroup> JobGroups { get; set; }
}
