using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.SessionHistory.Serialization;

internal static class SessionHistoryJson
{
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters =
            {
                new SessionHistoryLocalDateTimeConverter(),
                new JsonStringEnumConverter()
            }
        };
    }

    /// <summary>
    /// One shared instance. Web defaults give camelCase names and case-insensitive reads, and enums
    /// are written as their names.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private sealed class SessionHistoryLocalDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// Seven fractional digits with no offset or 'Z', so DateTime.Kind is not written and
        /// values read back with Kind Unspecified.
        /// </summary>
        private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        public override DateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // A null or non-string token fails here, and ParseExact throws FormatException for any
            // other layout.
            string value = reader.GetString()!;
            return DateTime.ParseExact(
                value,
                Format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None);
        }

        public override void Write(
            Utf8JsonWriter writer,
            DateTime value,
            JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString(
                Format,
                CultureInfo.InvariantCulture));
        }
    }
}
