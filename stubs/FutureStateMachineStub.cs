// Stands in for the state-management service's state machines that FutureBaseController commands: each request is answered with a status built from it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using MassTransit;
using Melvolin.Core.Component.Contracts;
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Models;

namespace Melvolin.Core.Api.Stubs;

/// <summary>
/// The custom state machines started (by correlation id, with their state) and the parent of each child one.
/// </summary>
public class StateMachineInstances
{
    public ConcurrentDictionary<Guid, CsmState> States { get; } = new();
    public ConcurrentDictionary<Guid, Guid> Parents { get; } = new();
}

/// <summary>
/// Starts a custom state machine over a plan (csm) and answers how many steps it holds.
/// </summary>
public class InitializeEventConsumer(StateMachineInstances instances) : IConsumer<IInitializeEvent>
{
    public Task Consume(ConsumeContext<IInitializeEvent> context)
    {
        var m = context.Message;
        instances.States[m.CorrelationId] = m.State;
        static int Count(Melvolin.Core.Domain.Models.Tree.Node n) => n == null ? 0 : 1 + n.Nodes.Sum(Count);
        return context.RespondAsync(new ActivityInquiryResponse { CorrelationId = m.CorrelationId, IsSuccessfullyCompleted = true, Message = $"started with {Count(m.Root)} steps" });
    }
}

/// <summary>
/// Makes a state machine the child of its parent.
/// </summary>
public class InitializeChildStateConsumer(StateMachineInstances instances) : IConsumer<IInitializeChildState>
{
    public Task Consume(ConsumeContext<IInitializeChildState> context)
    {
        var m = context.Message;
        instances.Parents[m.CorrelationId] = m.ParentCorrelationId!.Value;
        return context.RespondAsync(new RequestStatus { IsSuccessfullyCompleted = true, Message = $"{m.CorrelationId} is a child of {m.ParentCorrelationId}" });
    }
}

/// <summary>
/// Sets the state of a child state machine; refused when it is no child of the given parent.
/// </summary>
public class UpdateChildStateConsumer(StateMachineInstances instances) : IConsumer<IUpdateChildState>
{
    public Task Consume(ConsumeContext<IUpdateChildState> context)
    {
        var m = context.Message;
        var child = instances.Parents.TryGetValue(m.CorrelationId, out var parent) && parent == m.ParentCorrelationId;
        if (child) instances.States[m.CorrelationId] = m.State;
        return context.RespondAsync(new RequestStatus<CsmState> { IsSuccessfullyCompleted = child, Data = m.State, Message = child ? "updated" : "no such child" });
    }
}

/// <summary>
/// Answers the state of the machine the activities belong to; refused for a machine never started.
/// </summary>
public class ActivityInquiryConsumer(StateMachineInstances instances) : IConsumer<IActivityInquiry>
{
    public Task Consume(ConsumeContext<IActivityInquiry> context)
    {
        var m = context.Message;
        var known = instances.States.TryGetValue(m.CorrelationId, out var state);
        return context.RespondAsync(new ActivityInquiryResponse { CorrelationId = m.CorrelationId, IsSuccessfullyCompleted = known,
            Message = known ? $"{m.ActivityIds.Count} activities in state {state?.CurrentState}" : "not started" });
    }
}

/// <summary>
/// Moves an activity's start; refused for a machine never started.
/// </summary>
public class ActivityScheduleConsumer(StateMachineInstances instances) : IConsumer<IActivitySchedule>
{
    public Task Consume(ConsumeContext<IActivitySchedule> context)
    {
        var m = context.Message;
        var known = instances.States.ContainsKey(m.CorrelationId);
        return context.RespondAsync(new ActivityInquiryResponse { CorrelationId = m.CorrelationId, IsSuccessfullyCompleted = known,
            Message = known ? $"{m.ActivityId} starts at {m.StartDateTime:O}" : "not started" });
    }
}

/// <summary>
/// Starts the live instance of a synchronised entity.
/// </summary>
public class InitializeLiveInstanceConsumer : IConsumer<IInitializeLiveInstance>
{
    public Task Consume(ConsumeContext<IInitializeLiveInstance> context) => context.RespondAsync(new ActivityInquiryResponse
    {
        CorrelationId = context.Message.CorrelationId, IsSuccessfullyCompleted = true, Message = $"live instance of {context.Message.EntityType}"
    });
}

/// <summary>
/// Moves a transaction's state, status or comm status; refused without the transaction's tracking number.
/// </summary>
public class TransactionStatusConsumer : IConsumer<ITransactionStatusTransition>
{
    public Task Consume(ConsumeContext<ITransactionStatusTransition> context)
    {
        var m = context.Message;
        return context.RespondAsync(new RequestStatus { IsSuccessfullyCompleted = m.TrackingNumber.HasValue,
            Message = m.TrackingNumber.HasValue ? $"{m.UseModel} of {m.TrackingNumber} moved on {m.ActivityId ?? m.EventId}" : "no transaction" });
    }
}

/// <summary>
/// A model sent for a consumer to run (gm) is answered: taken when its model type is known here. A
/// model only published (sm, gm Publish) is kept with the published messages.
/// </summary>
public class ModelConsumer(StatemStore store) : IConsumer<Model>
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Web) { Converters = { new JsonStringEnumConverter() } };

    public Task Consume(ConsumeContext<Model> context)
    {
        if (context.ResponseAddress == null) return new PublishedConsumer<Model>(store).Consume(context);
        var m = JsonDocument.Parse(context.ReceiveContext.Body.GetBytes()).RootElement.GetProperty("message").Deserialize<SubModel>(Options);
        var known = m.ModelType != null && Type.GetType(m.ModelType) != null;
        return context.RespondAsync(new RequestStatus { IsSuccessfullyCompleted = known, Message = known ? $"{m.ExecutionType} {m.OperationType} of {m.ModelType} taken" : $"unknown model type {m.ModelType}" });
    }
}

public class TransitRoutePublished(StatemStore store) : PublishedConsumer<TransitRouteModel>(store);
