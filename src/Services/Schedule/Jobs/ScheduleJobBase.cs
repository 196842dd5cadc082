/*
 * Gives Quartz jobs a stored service scope factory for derived classes, and by default forwards
 * each Quartz Execute call to their ExecuteJob.
 */
using Quartz;

namespace Melvolin.Core.Api.Services.Schedule.Jobs;

public abstract class ScheduleJobBase : IJob
{
    protected ScheduleJobBase(IServiceScopeFactory scopeFactory)
    {
        ScopeFactory = scopeFactory;
    }

    protected IServiceScopeFactory ScopeFactory { get; }

    public abstract Task ExecuteJob(IJobExecutionContext context);

    public virtual Task Execute(IJobExecutionContext context)
    {
        return ExecuteJob(context);
    }
}
