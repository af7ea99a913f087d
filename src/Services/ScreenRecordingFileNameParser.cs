/*
 * Recovers the name prefix from recording file names of the form "<name>_<timestamp>.mp4", the
 * format ScreenRecordingFilePathBuilder produces. It returns null when the last 19 characters of
 * the stem are not a valid "dd_MM_yyyy_HH_mm_ss" timestamp, when no underscore comes before them,
 * or when the prefix is blank.
 */
using System;
using System.Globalization;
using System.IO;

namespace Melvalin.Avalonia.Services
{
    internal static class ScreenRecordingFileNameParser
    {
        private const int TimestampLength = 19;
        private const string TimestampFormat = "dd_MM_yyyy_HH_mm_ss";

        public static string? GetCompanyName(string fileName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

            string withoutExtension = Path.GetFileNameWithoutExtension(fileName);
            if (withoutExtension.Length < TimestampLength)
            {
                return null;
            }

            int timestampStart = withoutExtension.Length - TimestampLength;
            string timestamp = withoutExtension[timestampStart..];
            if (!DateTime.TryParseExact(
                    timestamp,
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _))
            {
                return null;
            }

            // For a stem of 24 characters, timestampStart is 5, index 4 must be '_', and the name
            // is the first 4 characters, trimmed. Underscores inside the name are kept.
            if (timestampStart == 0 || withoutExtension[timestampStart - 1] != '_')
            {
                return null;
            }

            string companyName = withoutExtension[..(timestampStart - 1)].Trim();
            return companyName.Length > 0 ? companyName : null;
        }
    }
}
