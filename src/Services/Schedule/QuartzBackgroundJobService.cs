using MassTransit;
using Quartz;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Api.Services.Schedule;

/// <summary>
/// Wraps one named Quartz scheduler behind IBackgroundJobService; every schedule call builds a
/// fresh job detail and a single trigger for it.
/// </summary>
public class QuartzBackgroundJobService : IBackgroundJobService
{
    private ILogger<QuartzBackgroundJobService> _logger;
    private readonly IScheduler _scheduler;

    public QuartzBackgroundJobService(ISchedulerFactory factory, IProjectMetadata metadata, ILogger<QuartzBackgroundJobService> logger)
    {
        _logger = logger;
        // Blocks on the async factory call because a constructor cannot await; the scheduler is
        // looked up by the project's name, so the name must match the configured scheduler.
        _scheduler = factory.GetScheduler(metadata.Name).Result;
    }

    /// <summary>
    /// Enqueues a job to be processed immediately.
    /// </summary>
    /// <typeparam name="TJob">The type of the job to be executed.</typeparam>
    /// <param name="jobData">Specifies the data associated with the job. This can be a dictionary or a custom data structure.</param>
    /// <param name="identity">Specifies the unique identifier for the job. Using the JobKey enables us to infer identity.</param>
    /// <returns>A task representing the asynchronous operation of enqueueing the job.</returns>
    public async Task EnqueueJob<TJob>(object jobData = null, string identity = null) where TJob : IJob
    {
        IJobDetail jobDetail = CreateJob<TJob>(jobData, identity);
        // StartNow with no schedule fires once as soon as a worker is free.
        ITrigger trigger = TriggerBuilder.Create().StartNow().Build();
        await ScheduleJob(jobDetail, trigger);
    }

    /// <summary>
    /// Logs and rethrows, so a duplicate identity or a failed store write still reaches the caller.
    /// </summary>
    private async Task ScheduleJob(IJobDetail jobDetail, ITrigger trigger)
    {
        try
        {
            // Schedule the job with the scheduler
            await _scheduler.ScheduleJob(jobDetail, trigger);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to enqueue a job.");
            throw;
        }
    }

    /// <summary>
    /// Schedules a job with a delay.
    /// </summary>
    /// <typeparam name="TJob">The type of the job to be executed.</typeparam>
    /// <param name="delay">The delay before the job is executed.</param>
    /// <param name="jobData">An optional POCO object representing additional data for the job. This can be a dictionary or a custom data structure.</param>
    /// <param name="identity">An optional unique identifier for the job.</param>
    /// <returns>Returns a completed task when the job is scheduled.</returns>
    public async Task ScheduleJobWithDelay<TJob>(TimeSpan delay, object jobData = null, string identity = null)
        where TJob : IJob
    {
        IJobDetail jobDetail = CreateJob<TJob>(jobData, identity);
        // The start time is computed from the local clock when the call is made, so a delay of
        // zero runs the job at once.
        ITrigger trigger = TriggerBuilder.Create().StartAt(DateTimeOffset.Now.Add(delay)).Build();
        await ScheduleJob(jobDetail, trigger);
    }

    /// <summary>
    /// Schedules a job to run at a specific date and time.
    /// </summary>
    /// <typeparam name="TJob">The type of the job to be scheduled.</typeparam>
    /// <param name="scheduledTime">The date and time to schedule the job.</param>
    /// <param name="jobData">Additional data to be passed to the job.</param>
    /// <param name="identity">An optional unique identifier for the job.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task ScheduleJobAtSpecificTime<TJob>(DateTimeOffset scheduledTime, object jobData = null, string identity = null) where TJob : IJob
    {
        IJobDetail jobDetail = CreateJob<TJob>(jobData, identity);
        ITrigger trigger = TriggerBuilder.Create()
            .StartAt(scheduledTime)
            .Build();
        await ScheduleJob(jobDetail, trigger);

    }

    /// <summary>
    /// Schedules a recurring job to be processed at regular intervals based on the provided CRON expression.
    /// </summary>
    /// <typeparam name="TJob">The type of the job to be executed.</typeparam>
    /// <param name="cronExpression">The CRON expression specifying the schedule for the recurring job.</param>
    /// <param name="jobData">The POCO object containing input values for the job.</param>
    /// <param name="identity">The unique identifier for the job.</param>
    /// <param name="startAt">The time at which the job should start. This is an optional parameter.</param>
    /// <returns>A task representing the asynchronous operation of scheduling the recurring job.</returns>
    public async Task ScheduleRecurringJob<TJob>(string cronExpression, object jobData = null, string identity = null, DateTimeOffset? startAt = default)
        where TJob : IJob
    {
        IJobDetail jobDetail = CreateJob<TJob>(jobData, identity);

        // When startAt is omitted the trigger starts at once and the first run is the next time
        // the cron expression matches.
        var triggerBuilder = TriggerBuilder.Create();
        if (startAt.HasValue)
        {
            triggerBuilder.StartAt(startAt.Value);
        }
        // An invalid cron expression throws from Build, before the scheduler is ever reached.
        ITrigger trigger = triggerBuilder
            .WithCronSchedule(cronExpression)
            .Build();
        await ScheduleJob(jobDetail, trigger);
    }

    /// <summary>
    /// Builds the job detail and copies the payload into its JobDataMap; the job type's name plus a
    /// sequential id is the fallback identity when none is given.
    /// </summary>
    private static IJobDetail CreateJob<TJob>(object jobData, string identity = null) where TJob : IJob
    {
        var jobDetail = JobBuilder.Create<TJob>()
            .WithIdentity(string.IsNullOrEmpty(identity) ? $"{typeof(TJob).Name}-{NewId.NextSequentialGuid()}" : identity)
            .Build(); // Build the job;

        // With no payload the job runs with an empty JobDataMap, so the job itself must cope with
        // missing keys.
        if (jobData == default)
            return jobDetail;

        // Convert the jobData parameter to a JobDataMap if a Dictionary is sent.
        if (jobData.GetType().IsDictionary())
        {
            // Dictionary entries are read through dynamic Key and Value, and both are stored as
            // strings, so values lose their original types and a null key or value throws here.
            foreach (dynamic item in (System.Collections.IEnumerable)jobData)
            {
                jobDetail.JobDataMap[item.Key.ToString()] = item.Value.ToString();
            }
        }
        else
        {
            // Any other payload is serialized under the single "JobData" key, which is where a job
            // reading a typed payload has to look.
            jobDetail.JobDataMap["JobData"] = jobData.Serialize();
        }

        return jobDetail;
    }

    /// <summary>
    /// Pauses a job in the scheduler based on the specified job name and job group.
    /// </summary>
    /// <param name="jobName">The name of the job to pause.</param>
    /// <param name="jobGroup">Optional. The group of the job to pause. If not specified, the default job group is used.</param>
    /// <returns>
    /// Returns a boolean indicating whether the job was successfully paused. 
    /// Returns true if the job was paused; otherwise, returns false.
    /// </returns>
    public async Task<bool> PauseJob(string jobName, string jobGroup = null)
    {
        // Only SchedulerException is turned into false; any other exception still propagates to
        // the caller.
        try
        {
            // Pause the job
            JobKey jobKey = new JobKey(jobName, jobGroup);

            // Check if the job exists
            if (await _scheduler.CheckExists(jobKey))
            {
                await _scheduler.PauseJob(jobKey);
                // Status goes to the console rather than the injected logger, so it is absent from
                // structured logs.
                Console.WriteLine($"Job '{jobName}' in group '{jobGroup}' paused.");
                return true;
            }
            else
            {
                Console.WriteLine($"Job '{jobName}' in group '{jobGroup}' not found.");
                return false;
            }
        }
        catch (SchedulerException ex)
        {
            Console.WriteLine("Error pausing job: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Resumes a paused job in the scheduler.
    /// </summary>
    /// <param name="jobName">The name of the job to resume.</param>
    /// <param name="jobGroup">The group of the job to resume. Optional parameter.</param>
    /// <returns>True if the job is successfully resumed, otherwise False.</returns>
    public async Task<bool> ResumeJob(string jobName, string jobGroup = null)
    {
        try
        {
            // Resume the job
            JobKey jobKey = new JobKey(jobName, jobGroup);

            // Check if the job exists
            if (await _scheduler.CheckExists(jobKey))
            {
                await _scheduler.ResumeJob(jobKey);
                Console.WriteLine($"Job '{jobName}' in group '{jobGroup}' resumed.");
                return true;
            }
            else
            {
                Console.WriteLine($"Job '{jobName}' in group '{jobGroup}' not found.");
                return false;
            }
        }
        catch (SchedulerException ex)
        {
            Console.WriteLine("Error resuming job: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Removes a job and its associated triggers from the scheduler based on the specified job name and job group.
    /// </summary>
    /// <param name="jobName">The name of the job to remove.</param>
    /// <param name="jobGroup">Optional. The group of the job to remove. If not specified, the default job group is used.</param>
    /// <returns>
    /// Returns a boolean indicating whether the job was successfully removed from the scheduler. 
    /// Returns true if the job was removed; otherwise, returns false.
    /// </returns>
    public async Task<bool> RemoveJob(string jobName, string jobGroup = null)
    {
        try
        {
            // Create a JobKey object using the provided job name and group
            JobKey jobKey = new JobKey(jobName, jobGroup);

            // Check if the job exists
            if (await _scheduler.CheckExists(jobKey))
            {
                try
                {
                    // RequiresNew with async flow keeps the delete in its own ambient transaction
                    // across the await, apart from any transaction the caller holds.
                    using var transaction = new System.Transactions.TransactionScope(
                                                System.Transactions.TransactionScopeOption.RequiresNew,
                                                System.Transactions.TransactionScopeAsyncFlowOption.Enabled
                                            );

                    // Remove the job from the scheduler
                    bool jobDeleted = await _scheduler.DeleteJob(jobKey);

                    // Complete is only reached when the delete did not throw; otherwise disposing
                    // the scope rolls it back.
                    transaction.Complete();

                    // DeleteJob also removes the job's triggers and returns false if the job
                    // disappeared after the existence check.
                    return jobDeleted;
                }
                catch (Exception exception)
                {
                    // Rethrown exceptions that are SchedulerException are caught by the outer
                    // handler and become false.
                    _logger.LogError(exception, "Failed to enqueue a job.");
                    throw;
                }
            }
            else
            {
                Console.WriteLine($"Job with name '{jobName}' and group '{jobGroup}' does not exist.");
                return false;
            }
        }
        catch (SchedulerException ex)
        {
            Console.WriteLine("Error removing job: " + ex.Message);
            return false;
        }
    }
}
