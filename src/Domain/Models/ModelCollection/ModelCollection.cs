#nullable disable
namespace Melvolin.Core.Domain.Models.ModelCollection;

public enum StatusModelType
{
    State,
    Status,
    CommStatus
}

/// <summary>
/// Asks to move a transaction's state, status or comm status (UseModel) on the given activity or event.
/// </summary>
public class TransactionStatusModel
{
    public int ConsentKey { get; set; }
    public Guid? TrackingNumber { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? EventId { get; set; }
    public StatusModelType UseModel { get; set; }
}

public class RegionalModelBase
{
    public int ConsentKey { get; set; }
    public Guid? TrackingNumber { get; set; }
}

public class StateModel : RegionalModelBase
{
    public Guid? CurrentStateId { get; set; }
}

public class StatusModel : RegionalModelBase
{
    public Guid? CurrentStatusId { get; set; }
}

public class CommStatusModel : RegionalModelBase
{
    public Guid? CurrentCommStatusId { get; set; }
}
