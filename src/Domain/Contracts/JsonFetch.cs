#nullable disable
namespace Melvolin.Core.Domain.Contracts;

public interface IJsonEntityType
{
}

public interface IJsonFetch
{
}

/// <summary>
/// Names one stored record by its assembly-qualified type and id.
/// </summary>
public class JsonFetch : IJsonFetch
{
    public string EntityType { get; set; }
    public Guid EntityId { get; set; }
}
