#nullable disable
namespace Melvolin.Core.Domain.Entities.FieldDataManagement;

/// <summary>
/// One stored aggregate value of a property, scoped by consent key and navigation ids.
/// </summary>
public class AggregatedData
{
    public Guid Id { get; set; }
    public int EntityConsentKey { get; set; }
    public Guid? TransactionConsentId { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid? ObjectConsentId { get; set; }
    public Guid? ObjectId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }
    public string PropertyName { get; set; }
    public string EntityName { get; set; }
    public string PropertyType { get; set; }
    public string AggregationFunction { get; set; }
    public decimal AggregatedValue { get; set; }
}
