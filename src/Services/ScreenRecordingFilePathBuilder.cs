/*
 * Builds a recording path in the output directory named "<name>_<timestamp>.mp4", or just
 * "<timestamp>.mp4" when the name is blank. The timestamp uses the invariant culture with the same
 * format ScreenRecordingFileNameParser reads back.
 */
using System;
using System.Globalization;
using System.IO;

namespace Melvalin.Avalonia.Services
{
    internal static class ScreenRecordingFilePathBuilder
    {
        private static readonly char[] InvalidFileNameCharacters = Path.GetInvalidFileNameChars();

        public static string Build(string outputDirectory, DateTime startedAt, string companyName)
        {
            string timestamp = startedAt.ToString("dd_MM_yyyy_HH_mm_ss", CultureInfo.InvariantCulture);
            string safeCompanyName = BuildSafeCompanyName(companyName);
            string fileName = safeCompanyName.Length == 0
                ? $"{timestamp}.mp4"
                : $"{safeCompanyName}_{timestamp}.mp4";

            return Path.Combine(outputDirectory, fileName);
        }

        /// <summary>
        /// Trims the name and replaces each character that is invalid in a file name with '_'. The
        /// name keeps its length, and null or whitespace input gives an empty string, which drops
        /// the name entirely.
        /// </summary>
        private static string BuildSafeCompanyName(string companyName)
        {
            if (string.IsNullOrWhiteSpace(companyName))
            {
                return string.Empty;
            }

            char[] characters = companyName.Trim().ToCharArray();
            for (int i = 0; i < characters.Length; i++)
            {
                if (Array.IndexOf(InvalidFileNameCharacters, characters[i]) >= 0)
                {
                    characters[i] = '_';
                }
            }

            return new string(characters);
        }
    }
}
