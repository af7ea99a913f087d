/*
 * Chat display types, serialized to JSON by member name, WPF or Browser.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum ChatType
{
    WPF, 
    Browser
}
