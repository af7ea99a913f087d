/*
 * System message kinds written to JSON by name; Default is 0, so default(SystemMessageType) yields
 * it.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum SystemMessageType
{
    Default,
    Success,
    Info,
    Warning,
    Error,
    ContextCleared,
    SessionLink,
    KnowledgeStatus,
    MultiShotStarted,
    MultiShotStatus
}
