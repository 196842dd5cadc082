#nullable disable
namespace Melvolin.Core;

/// <summary>
/// What the receiver of a JsonStore does with it besides storing it.
/// </summary>
public enum MappingType
{
    None,
    AddActionToQueue
}
