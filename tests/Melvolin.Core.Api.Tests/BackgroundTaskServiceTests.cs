/*
 * Checks the status changes of BackgroundTaskService. A new task is Queued, and StartAsync makes
 * it Running with a progress and a message. CompleteAsync, or a progress of 100, makes it
 * Completed. FaultAsync records Error with the text. Changes to an unknown Id throw
 * KeyNotFoundException, while GetAsync answers null.
 */
using Melvolin.Core.Api.Services;
using Melvolin.Core.Domain.Entities.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Melvolin.Core.Api.Tests;

/// <summary>
/// A typed message: GetMessage gives it back as a Progress, and record equality lets the test
/// compare it by value.
/// </summary>
public record Progress(string Step, int Done);

[Collection("service")]
public class BackgroundTaskServiceTests(ServiceFixture fixture)
{
    /// <summary>
    /// Each use resolves the service from a new scope, so no call shares a service instance with
    /// the call before it.
    /// </summary>
    BackgroundTaskService Service => fixture.Services.CreateScope().ServiceProvider.GetRequiredService<BackgroundTaskService>();

    [Fact]
    public async Task A_task_runs_from_queued_to_completed_and_keeps_its_message_as_its_own_type()
    {
        var id = await Service.InitializeAsync("import", message: new Progress("read", 0));
        var queued = await Service.GetAsync(id);
        Assert.Equal(BackgroundTaskType.Queued, queued.Status);
        Assert.Equal(new Progress("read", 0), queued.GetMessage());

        await Service.StartAsync(id, 10, new Progress("write", 10));
        var running = await Service.FindAsync(t => t.Id == id);
        Assert.Equal((BackgroundTaskType.Running, 10), (running.Status, running.Progress));
        Assert.Equal(new Progress("write", 10), running.GetMessage());

        await Service.CompleteAsync(id);
        var completed = await Service.GetAsync(id);
        Assert.Equal(BackgroundTaskType.Completed, completed.Status);
        Assert.NotNull(completed.EndTime);
        // Completing the task clears its message.
        Assert.Null(completed.GetMessage());
    }

    [Fact]
    public async Task Progress_of_100_completes_and_a_fault_stores_the_error()
    {
        var id = await Service.InitializeAsync("export");
        Assert.Null((await Service.GetAsync(id)).Message);

        await Service.UpdateProgressAsync(id, 100);
        Assert.Equal(BackgroundTaskType.Completed, (await Service.GetAsync(id)).Status);

        // A Completed task can still be faulted; the error text then becomes its message.
        await Service.FaultAsync(id, "disk full");
        var failed = await Service.GetAsync(id);
        Assert.Equal(BackgroundTaskType.Error, failed.Status);
        Assert.Equal("disk full", failed.GetMessage());
    }

    [Fact]
    public async Task A_missing_task_throws_on_every_change()
    {
        var id = Guid.NewGuid();
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Service.UpdateProgressAsync(id, 5));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Service.CompleteAsync(id));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Service.FaultAsync(id, "x"));
        Assert.Null(await Service.GetAsync(id));
    }
}
