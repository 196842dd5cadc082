/*
 * Records the lifecycle of background tasks as BackgroundTaskStatus rows in the injected database
 * context. A caller creates a row with InitializeAsync and keeps the returned id. It then advances
 * the row with StartAsync or UpdateProgressAsync and ends it with CompleteAsync or FaultAsync.
 * Each of those calls loads the row by id, throws KeyNotFoundException when none exists, and saves
 * at once. Messages are stored as a type name plus serialized text, which GetMessage reads back.
 */
using Melvolin.Core.Common.Extensions;
using Microsoft.EntityFrameworkCore;
using MassTransit;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Services;

using System.Transactions;
using Melvolin.Core.Business.DataAccess;
using Newtonsoft.Json;
using Melvolin.Core.Common.Constants;

namespace Melvolin.Core.Api.Services;

public class BackgroundTaskService(BaseDbContext context) : IBackgroundTaskService
{
    private readonly BaseDbContext _context = context;

    /// <summary>
    /// Builds a new row stamped with the current UTC start time; the message pair is set only when
    /// a message is given, so otherwise both stay unset.
    /// </summary>
    public async Task<Guid> InitializeAsync(string processName, BackgroundTaskType status = BackgroundTaskType.Queued, object? message = null)
    {
        var statusObj = new BackgroundTaskStatus
        {
            Id = NewId.NextSequentialGuid(),
            TaskName = processName,
            Status = status,
            StartTime = DateTime.UtcNow
        };

        if (message != null)
        {
            statusObj.MessageType = message.GetType().AssemblyQualifiedNameWithNoVersion();
            statusObj.Message = await message.SerializeAsync(referenceLoopHandling: ReferenceLoopHandling.Ignore);
        }
        return await InitializeAsync(statusObj);
    }

    public async Task<Guid> InitializeAsync(BackgroundTaskStatus task)
    {
        Validate.ThrowIfNull(task, nameof(task));
        // A caller-supplied Id is kept; only an empty Guid gets a fresh sequential one.
        if (task.Id == Guid.Empty)
        {
            task.Id = NewId.NextSequentialGuid();
        }
        _context.BackgroundTaskStatuses.Add(task);
        await _context.SaveChangesAsync();

        return task.Id;
    }

    /// <summary>
    /// Starting is just a progress update, so it also sets the status to Running.
    /// </summary>
    public Task StartAsync(Guid id, int progress = 0, object? message = null) => UpdateProgressAsync(id, progress, message);

    public async Task UpdateProgressAsync(Guid id, int progress, object? message = null)
    {
        var task = await _context.BackgroundTaskStatuses.FirstOrDefaultAsync(f => f.Id == id);
        if (task == null)
        {
            throw new KeyNotFoundException("BackgroundTask not found");
        }

        task.Progress = progress;
        // Without a message the type name becomes null, dropping any earlier one, and GetMessage
        // then returns the stored text as is.
        task.MessageType = message?.GetType().AssemblyQualifiedNameWithNoVersion();
        task.Message = await message.SerializeAsync(referenceLoopHandling: ReferenceLoopHandling.Ignore);
        task.Status = BackgroundTaskType.Running;

        // Progress at or above 100 finishes the task: 100 or 150 gives Completed with an end time,
        // while 99 leaves it Running.
        if (progress >= 100)
        {
            task.Status = BackgroundTaskType.Completed;
            task.EndTime = DateTime.UtcNow;
        }

        _context.BackgroundTaskStatuses.Update(task);
        await _context.SaveChangesAsync();

    }
    public async Task CompleteAsync(Guid id, object? message = null)
    {
        var task = await _context.BackgroundTaskStatuses.FirstOrDefaultAsync(f => f.Id == id);
        if (task == null)
        {
            throw new KeyNotFoundException("BackgroundTask not found");
        }
       
        task.Status = BackgroundTaskType.Completed;
        task.EndTime = DateTime.UtcNow;
        task.MessageType = message?.GetType().AssemblyQualifiedNameWithNoVersion();
        task.Message = await message.SerializeAsync(referenceLoopHandling: ReferenceLoopHandling.Ignore);

        _context.BackgroundTaskStatuses.Update(task);
        await _context.SaveChangesAsync();

    }
    /// <summary>
    /// Unlike completion, an error message is required and its runtime type is read directly.
    /// </summary>
    public async Task FaultAsync(Guid id, object errorMessage)
    {
        var task = await _context.BackgroundTaskStatuses.FirstOrDefaultAsync(f => f.Id == id);
        if (task == null)
        {
            throw new KeyNotFoundException("BackgroundTask not found");
        }
      
        task.Status = BackgroundTaskType.Error;
        task.EndTime = DateTime.UtcNow;
        task.MessageType = errorMessage.GetType().AssemblyQualifiedNameWithNoVersion();
        task.Message = await errorMessage.SerializeAsync(referenceLoopHandling: ReferenceLoopHandling.Ignore);

        _context.BackgroundTaskStatuses.Update(task);
        await _context.SaveChangesAsync();
    }

    public async Task<BackgroundTaskStatus?> GetAsync(Guid id) => await _context.BackgroundTaskStatuses.FirstOrDefaultAsync(f => f.Id == id);
    /// <summary>
    /// Returns the first row matching the predicate, or null when none matches.
    /// </summary>
    public async Task<BackgroundTaskStatus?> FindAsync(System.Linq.Expressions.Expression<Func<BackgroundTaskStatus, bool>> predicate) => await _context.BackgroundTaskStatuses.FirstOrDefaultAsync(predicate);
}
