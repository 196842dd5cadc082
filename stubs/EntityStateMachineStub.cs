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
/// Initializes the job of an activity and answers which job it started.
/// </summary>
public class InitializeJobConsumer : IConsumer<IInitializeJob>
{
    public Task Consume(ConsumeContext<IInitializeJob> context) => context.RespondAsync(new RequestStatus
    {
        IsSuccessfullyCompleted = context.Message.ActivityId.HasValue,
        Message = $"Job {context.Message.Id} of activity {context.Message.ActivityId} initialized for {context.Message.CorrelationId}"
    });
}

public class ContractPublished(StatemStore store) : PublishedConsumer<ContractBase>(store);
