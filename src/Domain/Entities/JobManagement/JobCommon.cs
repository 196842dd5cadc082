/*
 * Defines the stored job record. JobCommonModel.SetActivityProperties fills Name, Title, Duration,
 * Delay, Autorun and ExtendedData from an activity, and InitializeJobModel extends the record with
 * AddJob.
 */
#nullable disable
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Domain.Entities.JobManagement;

/// <summary>
/// A job of an activity, as the job service stores it.
/// </summary>
public class JobCommon
{
    public Guid Id { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? EventId { get; set; }
    public Guid? TemplateId { get; set; }
    public bool IsMainEntity { get; set; }
    public NodeType NodeType { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public TimeSpan? Duration { get; set; }
    public TimeSpan? Delay { get; set; }
    /// <summary>
    /// SetActivityProperties copies the activity's nullable AutoRun here, so an activity without it
    /// gives false.
    /// </summary>
    public bool Autorun { get; set; }
    public string ExtendedData { get; set; }
}
