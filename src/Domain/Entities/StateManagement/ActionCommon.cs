#nullable disable
namespace Melvolin.Core.Domain.Entities.StateManagement;

/// <summary>
/// A follow-up action, stored in the "Actions" table; NameLingoKey names its kind.
/// </summary>
public class ActionCommon
{
    public Guid Id { get; set; }
    public int? NameLingoKey { get; set; }
    public string ExtendedData { get; set; }
    public bool? ForceRefresh { get; set; }
}
