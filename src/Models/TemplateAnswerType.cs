/*
 * Template answer lengths, SHORT or LONG, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum TemplateAnswerType
{
    SHORT,
    LONG
}
