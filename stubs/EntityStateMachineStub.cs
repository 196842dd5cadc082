// Stands in for the state-management service's machines that EntityBaseController asks: requisite and job initialization.
using MassTransit;
using Melvolin.Core.Component.Models.StateMachine;
using Melvolin.Core.Component.StateMachines;
using Melvolin.Core.Domain.Contracts;

namespace Melvolin.Core.Api.Stubs;

/// <summary>
/// Starts a requisite instance for the posted model; the requisite is met when the activity has
/// variables and each of them holds a value.
/// </summary>
public class RequisiteInitializeConsumer : IConsumer<IRequisiteInitialize>
{
    public Task Consume(ConsumeContext<IRequisiteInitialize> context)
    {
        var variables = context.Message.Variables ?? [];
        return context.RespondAsync(new StateMachineStatus
        {
            StateMachineInstance = context.Message.IsInitial,
            IsSuccessfullyCompleted = variables.Count > 0 && variables.All(v => !string.IsNullOrEmpty(v.Value))
        });
    }
}

/// <summary>
/// Initializes the job of an activity in a started state machine (csm) and answers which job it started.
/// </summary>
public class InitializeJobConsumer(StateMachineInstances instances) : IConsumer<IInitializeJob>
{
    public Task Consume(ConsumeContext<IInitializeJob> context)
    {
        var started = context.Message.ActivityId.HasValue && instances.States.ContainsKey(context.Message.CorrelationId.GetValueOrDefault());
        return context.RespondAsync(new RequestStatus
        {
            IsSuccessfullyCompleted = started,
            Message = started ? $"Job {context.Message.Id} of activity {context.Message.ActivityId} initialized for {context.Message.CorrelationId}"
                : $"No state machine {context.Message.CorrelationId} holds activity {context.Message.ActivityId}"
        });
    }
}

public class ContractPublished(StatemStore store) : PublishedConsumer<ContractBase>(store);
