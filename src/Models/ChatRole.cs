/*
 * Chat roles written to JSON by name; SYSTEM alone is -1, the others count from 0.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum ChatRole
{
    SYSTEM = -1,
    ASSISTANT = 0,
    INTERVIEWER = 1,
    CANDIDATE = 2,
    TRANSLATE = 3
}
