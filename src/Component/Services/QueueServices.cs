/*
 * Declares two empty classes, InMemoryQueue and TaskCompletionNotifier, with no members.
 */
#nullable disable
namespace Melvolin.Core.Component.Services;

public class InMemoryQueue
{
}

public class TaskCompletionNotifier
{
}
