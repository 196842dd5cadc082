/*
 * Turns a stored task status message back into an object: the raw text when no type name is
 * recorded, otherwise deserialized to that type.
 */
using System.Text.Json;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Entities.Common;

namespace Melvolin.Core.Api.Services;

public static class BackgroundServiceExtensions
{
    public static object? GetMessage(this BackgroundTaskStatus status)
    {
        if (string.IsNullOrEmpty(status.MessageType))
        {
            return status.Message;
        }
        else if (string.IsNullOrEmpty(status.Message))
        {
            // A type name paired with an empty message yields null instead of a deserialization
            // attempt.
            return null;
        }

        return status.Message?.Deserialize(Type.GetType(status.MessageType!));
    }
}
