#nullable disable
using Quartz;
using Quartz.Spi;
using Melvolin.Core.Common.Extensions;

namespace Melvolin.Core.Component.Jobs;

/// <summary>
/// A Quartz job whose payload is the JSON that QuartzBackgroundJobService stores under "JobData".
/// </summary>
public abstract class BaseJob<TJobData>(ILogger<BaseJob<TJobData>> logger) : IJob
{
    protected ILogger<BaseJob<TJobData>> Logger { get; } = logger;

    protected abstract Task ExecuteCore(IJobExecutionContext context, TJobData jobData);

    public async Task Execute(IJobExecutionContext context)
    {
        var json = context.MergedJobDataMap.GetString("JobData");
        var jobData = json == null ? default : json.Deserialize<TJobData>(throwException: true);
        try
        {
            await ExecuteCore(context, jobData);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Job {Job} failed.", context.JobDetail.Key);
            throw new JobExecutionException(exception);
        }
    }
}

/// <summary>
/// Takes each job from the container, or builds it with its constructor's services when the
/// container does not register its type.
/// </summary>
public class GenericJobFactory(IServiceProvider provider) : IJobFactory
{
    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
    {
        var jobType = bundle.JobDetail.JobType;
        return (IJob)(provider.GetService(jobType) ?? ActivatorUtilities.CreateInstance(provider, jobType));
    }

    public void ReturnJob(IJob job) => (job as IDisposable)?.Dispose();
}
