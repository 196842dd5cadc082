#nullable disable
namespace Melvolin.Core.Domain.Enums;

/// <summary>
/// The kind of a state; a status code's first two digits are the code of its state.
/// </summary>
public enum StateCode
{
    Initialized = 10,
    Observe = 20,
    Pendancy = 30
}

public enum DBOperationType
{
    Add,
    Insert,
    Update,
    PropertyUpdate,
    Delete
}

public enum ModelExecutionType
{
    Direct,
    DirectUrl,
    Backup,
    Consumer,
    Publish,
    Entity,
    Tasker
}

public enum RequestFrom
{
    State,
    Status,
    CommStatus
}
