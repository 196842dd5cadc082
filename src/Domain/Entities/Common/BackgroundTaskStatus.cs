/*
 * Declares the stages of a background task and a record of one task's timing, progress and last
 * message, plus a project's name and base URL.
 */
#nullable disable
namespace Melvolin.Core.Domain.Entities.Common;

public enum BackgroundTaskType
{
    Queued,
    Running,
    Completed,
    Error
}

public class BackgroundTaskStatus
{
    public Guid Id { get; set; }
    public string TaskName { get; set; }
    public BackgroundTaskType Status { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int Progress { get; set; }
    public string MessageType { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// Holds the same Name and BaseUrl as the ProjectInformation record, plus an Id.
/// </summary>
public class MelvolinProjectInformation
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string BaseUrl { get; set; }
}
