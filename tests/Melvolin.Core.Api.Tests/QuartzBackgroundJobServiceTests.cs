/*
 * Tests the Quartz-backed background job service on the shared host of the "service" collection
 * fixture. Three job types each write what they saw into the static Runs store under their job
 * key: a raw IJob, a BaseJob<Payload> subclass and a ScheduleJobBase subclass. Each test schedules
 * through the service, then polls Runs until the expected number of runs appears. Every test takes
 * fresh Guid-based keys, so runs left by other tests or earlier fires never count toward its
 * assertions.
 */
using System.Collections.Concurrent;
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Component.Jobs;
using Melvolin.Core.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using QuartzBackgroundJobService = Melvolin.Core.Api.Services.Schedule.QuartzBackgroundJobService;

namespace Melvolin.Core.Api.Tests;

/// <summary>Records each run of a test job by its key, with what it saw.</summary>
public static class Runs
{
    /// <summary>
    /// Static and shared by every test in the process, keyed by job key name, so entries are never
    /// cleared and only unique keys keep tests apart.
    /// </summary>
    public static readonly ConcurrentDictionary<string, ConcurrentQueue<object>> ByKey = new();
    /// <summary>
    /// GetOrAdd creates the queue on a key's first run; both collections are concurrent because
    /// Quartz fires jobs on its own worker threads.
    /// </summary>
    public static void Add(IJobExecutionContext context, object seen) => ByKey.GetOrAdd(context.JobDetail.Key.Name, _ => new()).Enqueue(seen);
    /// <summary>
    /// Gives 0 for a key that has not run yet, so polling can start before the first fire.
    /// </summary>
    public static int Count(string key) => ByKey.TryGetValue(key, out var runs) ? runs.Count : 0;
    /// <summary>
    /// Throws KeyNotFoundException for a key that never ran, so each caller first waits with Ran.
    /// </summary>
    public static object First(string key) => ByKey[key].First();
}

public class MapJob : IJob
{
    public Task Execute(IJobExecutionContext context)
    {
        // Copies the merged map into a plain dictionary, so the assertion reads the values as the
        // job received them.
        Runs.Add(context, context.MergedJobDataMap.ToDictionary(e => e.Key, e => e.Value));
        return Task.CompletedTask;
    }
}

public record Payload(string Name, int Count);

/// <summary>
/// BaseJob&lt;Payload&gt; hands ExecuteCore the data already typed, which the tests compare by
/// record value equality.
/// </summary>
public class PayloadJob(ILogger<BaseJob<Payload>> logger) : BaseJob<Payload>(logger)
{
    protected override Task ExecuteCore(IJobExecutionContext context, Payload jobData)
    {
        Runs.Add(context, jobData);
        return Task.CompletedTask;
    }
}

public class ScopedJob(IServiceScopeFactory scopeFactory) : ScheduleJobBase(scopeFactory)
{
    public override Task ExecuteJob(IJobExecutionContext context)
    {
        // A fresh scope per run lets the job resolve scoped services; it is disposed when the
        // method returns.
        using var scope = ScopeFactory.CreateScope();
        // The fixture registers the app name "Melvolin.Tests", which the last test expects to find
        // here.
        Runs.Add(context, scope.ServiceProvider.GetService<IProjectMetadata>().Name);
        return Task.CompletedTask;
    }
}

[Collection("service")]
public class QuartzBackgroundJobServiceTests(ServiceFixture fixture)
{
    /// <summary>
    /// The cast throws InvalidCastException if another IBackgroundJobService implementation is
    /// registered.
    /// </summary>
    QuartzBackgroundJobService Jobs => (QuartzBackgroundJobService)fixture.Services.GetRequiredService<IBackgroundJobService>();

    static string Key() => "job-" + Guid.NewGuid();

    /// <summary>
    /// Polls every 200 ms for up to WaitFor's 30 s default and gives false on timeout, so a job
    /// that never runs fails the assertion instead of hanging.
    /// </summary>
    static Task<bool> Ran(string key, int times = 1) => ServiceFixture.WaitFor(() => Task.FromResult(Runs.Count(key) >= times));

    [Fact]
    public async Task Enqueued_jobs_see_dictionary_entries_as_strings_and_other_data_under_JobData()
    {
        string map = Key(), typed = Key();
        await Jobs.EnqueueJob<MapJob>(new Dictionary<string, object> { ["Project"] = "lingo", ["Count"] = 3 }, map);
        await Jobs.EnqueueJob<PayloadJob>(new Payload("record", 7), typed);

        Assert.True(await Ran(map));
        var seen = (Dictionary<string, object>)Runs.First(map);
        // The integer 3 arrives as "3": dictionary entries reach the job as strings.
        Assert.Equal(("lingo", "3"), (seen["Project"], seen["Count"]));
        Assert.True(await Ran(typed));
        Assert.Equal(new Payload("record", 7), Runs.First(typed));
    }

    [Fact]
    public async Task Delayed_timed_and_recurring_jobs_fire()
    {
        string delayed = Key(), timed = Key(), recurring = Key();
        var start = DateTimeOffset.UtcNow;
        // The delay and the absolute time both land 2 s after start; the cron expression fires at
        // every second.
        await Jobs.ScheduleJobWithDelay<PayloadJob>(TimeSpan.FromSeconds(2), new Payload("delayed", 1), delayed);
        await Jobs.ScheduleJobAtSpecificTime<PayloadJob>(start.AddSeconds(2), new Payload("timed", 2), timed);
        await Jobs.ScheduleRecurringJob<PayloadJob>("0/1 * * * * ?", new Payload("recurring", 3), recurring);

        Assert.True(await Ran(delayed) && await Ran(timed));
        // Proves neither job fired at once, leaving half a second of slack below the 2 s set.
        Assert.True(DateTimeOffset.UtcNow - start >= TimeSpan.FromSeconds(1.5));
        // Two fires show it recurs; removing it afterwards stops it firing for the rest of the
        // run.
        Assert.True(await Ran(recurring, 2));
        Assert.True(await Jobs.RemoveJob(recurring));
    }

    [Fact]
    public async Task An_invalid_cron_expression_throws()
    {
        // ThrowsAnyAsync also accepts types derived from FormatException.
        await Assert.ThrowsAnyAsync<FormatException>(() => Jobs.ScheduleRecurringJob<PayloadJob>("every minute", null, Key()));
    }

    [Fact]
    public async Task Pause_resume_and_remove_answer_whether_the_job_is_stored()
    {
        var key = Key();
        // An hour ahead keeps the trigger waiting through the pause and resume checks.
        await Jobs.ScheduleJobAtSpecificTime<PayloadJob>(DateTimeOffset.UtcNow.AddHours(1), new Payload("later", 0), key);
        // The scheduler is named after the app name the fixture passes.
        var scheduler = await fixture.Services.GetRequiredService<ISchedulerFactory>().GetScheduler("Melvolin.Tests");
        // Single fails the test unless the job has exactly one trigger.
        var trigger = (await scheduler.GetTriggersOfJob(new JobKey(key))).Single().Key;

        Assert.True(await Jobs.PauseJob(key));
        Assert.Equal(TriggerState.Paused, await scheduler.GetTriggerState(trigger));
        Assert.True(await Jobs.ResumeJob(key));
        Assert.Equal(TriggerState.Normal, await scheduler.GetTriggerState(trigger));
        Assert.True(await Jobs.RemoveJob(key));
        Assert.False(await scheduler.CheckExists(new JobKey(key)));

        // Once the job is gone, each call answers false instead of throwing.
        Assert.False(await Jobs.PauseJob(key));
        Assert.False(await Jobs.ResumeJob(key));
        Assert.False(await Jobs.RemoveJob(key));
    }

    [Fact]
    public async Task A_ScheduleJobBase_subclass_runs_its_ExecuteJob_when_fired()
    {
        var key = Key();
        // Only the key is passed; the job takes no data.
        await Jobs.EnqueueJob<ScopedJob>(identity: key);
        Assert.True(await Ran(key));
        Assert.Equal("Melvolin.Tests", Runs.First(key));
    }
}
