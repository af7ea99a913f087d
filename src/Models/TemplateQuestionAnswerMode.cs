/*
 * Which template questions get answers, serialized to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum TemplateQuestionAnswerMode
{
    ALL_UNANSWERED,
    LAST_QUESTION
}
