/*
 * Declares the small contracts the domain shares: identity (ConsentKey in IId, Id in IKey),
 * routing ids for transit messages, proposer and navigation access paths, and project metadata. It
 * also declares services that enqueue a Quartz job or process an action for a routed model, flags
 * for requisites and broadcast sync, and the optional duration and delay that activities, events
 * and future builders carry.
 */
#nullable disable
using Quartz;

namespace Melvolin.Core.Domain.Interfaces;

public interface IId
{
    int ConsentKey { get; }
}

public interface IKey : IId
{
    Guid Id { get; }
}

public interface IMassTransitRoute : IId
{
    Guid? EventId { get; }
    Guid? ActivityId { get; }
    Guid? ActionId { get; }
}

public interface IProposerConsentPath
{
    Guid? ProposerConsentId { get; }
    Guid? ProposerId { get; }
}

public interface INavigationAccessPath : IProposerConsentPath
{
    Guid? TransactionConsentId { get; }
    Guid? TransactionId { get; }
    Guid? ObjectConsentId { get; }
    Guid? ObjectId { get; }
}

public interface IProjectMetadata
{
    string Name { get; }
    string QuartzDbName { get; }
}

public interface IBackgroundJobService
{
    /// <summary>
    /// TJob must be a Quartz IJob; both jobData and identity are optional and default to null.
    /// </summary>
    Task EnqueueJob<TJob>(object jobData = null, string identity = null) where TJob : IJob;
}

public interface IActionProcessingService
{
    Task Execute<TEntity>(TEntity model) where TEntity : class, IMassTransitRoute;
}

public interface ITransitRoute : IMassTransitRoute
{
    Guid? CorrelationId { get; }
    Guid? TrackingNumber { get; }
}

public interface IApprobationBase
{
    bool? IsRequisite { get; }
}

public interface ISyncWithConsent
{
    bool IsBroadcast { get; }
}

public interface IDataSynchronization : ISyncWithConsent
{
}

public interface ITimeDuration
{
    TimeSpan? TimeDuration { get; }
    TimeSpan? Delay { get; }
}
