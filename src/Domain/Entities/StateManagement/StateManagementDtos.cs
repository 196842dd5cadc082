#nullable disable
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.CategoryManagement;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Entities.StateManagement;

// The state-management service's records, as its lists ("statem") return them.

public class ActivityCommonDto : ITimeDuration
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public TimeSpan? TimeDuration { get; set; }
    public TimeSpan? Delay { get; set; }
    public bool? AutoRun { get; set; }
    public int? NumberOfSlots { get; set; }
    public Guid? LinkInId { get; set; }
    public Guid? LinkOutId { get; set; }
    public string ExtendedData { get; set; }
    public Guid? SubCategoryId { get; set; }
}

/// <summary>
/// The state-management service's list of activities (its route is the type's name).
/// </summary>
public class Activity : ActivityCommonDto;

public class ActivityVariableCommonDto
{
    public Guid Id { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ParentActivityId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }
    public Guid? SubCategoryId { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// The state-management service's list of activity variables (its route is the type's name).
/// </summary>
public class ActivityVariable : ActivityVariableCommonDto;

public class EventCommonDto : MainBaseEntity, ITimeDuration
{
    public Guid? ActivityId { get; set; }
    public ActivityCommonDto Activity { get; set; }
    public TimeSpan? TimeDuration { get; set; }
    public TimeSpan? Delay { get; set; }
    public int? NumberOfSlots { get; set; }
    public Guid? LinkInId { get; set; }
    public Guid? LinkOutId { get; set; }
    public string ExtendedData { get; set; }
    public Guid? SubCategoryId { get; set; }
}

public class ItineraryCommonDto : EventCommonDto
{
    public ICollection<ItineraryActivityCommonDto> ItineraryActivities { get; set; } = [];
}

/// <summary>
/// An activity of an itinerary, after the activity ParentActivityId names (none: the first).
/// </summary>
public class ItineraryActivityCommonDto : IKey
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public bool Deleted { get; set; }
    public Guid? ItineraryId { get; set; }
    public Guid? ParentActivityId { get; set; }
    public Guid? ActivityId { get; set; }
    public ItineraryCommonDto Itinerary { get; set; }
    public ActivityCommonDto Activity { get; set; }
}

/// <summary>
/// An itinerary of an event's routing slip, after the itinerary ParentItineraryId names.
/// </summary>
public class RoutingSlipDetailCommonDto : ItineraryActivityCommonDto
{
    public Guid? EventId { get; set; }
    public Guid? ParentEventId { get; set; }
    public Guid? ParentItineraryId { get; set; }
}

/// <summary>
/// An event of a future, after the event ParentEventId names.
/// </summary>
public class FutureBuilderCommonDto : IKey, ITimeDuration
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public bool Deleted { get; set; }
    public Guid? ParentFutureBuilderId { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ParentEventId { get; set; }
    public EventCommonDto Event { get; set; }
    public TimeSpan? TimeDuration { get; set; }
    public TimeSpan? Delay { get; set; }

    public FutureBuilderCommonDto Clone() => (FutureBuilderCommonDto)MemberwiseClone();
}

/// <summary>
/// One transition: from the current state, status and comm status to the next ones.
/// </summary>
public class StatusMapperCommonDto
{
    public Guid? CurrentStateId { get; set; }
    public Guid? CurrentStatusId { get; set; }
    public Guid? CurrentCommStatusId { get; set; }
    public Guid? TransitionToStateId { get; set; }
    public Guid? TransitionToStatusId { get; set; }
    public Guid? TransitionToCommStatusId { get; set; }
    public StateCommonShortDto State { get; set; }
    public StateCommonShortDto TransitionToState { get; set; }
    public StatusCommonShortDto CurrentStatus { get; set; }
    public StatusCommonShortDto TransitionToStatus { get; set; }
    public CommStatusCommonShortDto CurrentCommStatus { get; set; }
    public CommStatusCommonShortDto TransitionToCommStatus { get; set; }
    public ObjectConsentCommonDto ObjectConsent { get; set; }
}

public class StateCommonShortDto
{
    public int StateCode { get; set; }
}

public class CommStatusCommonShortDto
{
    public int CommStatusCode { get; set; }
}

public class ObjectConsentCommonDto
{
    public int ConsentAPIConsentKey { get; set; }
}
