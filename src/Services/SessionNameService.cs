/*
 * Holds the current session name in memory and raises Changed whenever the name really changes. It
 * also stores in the config whether the startup name prompt is suppressed.
 */
using System;

namespace Melvalin.Avalonia.Services
{
    internal static class SessionNameService
    {
        public const int MaxLength = 200;
        public const string SuppressStartupPromptConfigKey = "SuppressSessionNameStartupPrompt";

        private static string _currentName = string.Empty;
        public static event Action? Changed;

        public static string CurrentName => _currentName;

        public static bool ShouldShowStartupPrompt =>
            !AppState.Config.GetBool(SuppressStartupPromptConfigKey, false);

        public static void SetCurrentName(string? name)
        {
            var normalized = (name ?? string.Empty).Trim();
            // The name is trimmed before it is checked, so "  abc  " is stored as "abc". Null,
            // blank or over-200-character input throws, and the old name stays.
            if (normalized.Length == 0 || normalized.Length > MaxLength)
            {
                throw new ArgumentException("Session name must contain from 1 to 200 characters.", nameof(name));
            }

            // The comparison is ordinal, so a change that only alters letter case still counts as
            // a change and raises the event.
            if (string.Equals(_currentName, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _currentName = normalized;
            Changed?.Invoke();
        }

        public static void SetSuppressStartupPrompt(bool suppress)
        {
            AppState.Config.SetBool(SuppressStartupPromptConfigKey, suppress);
            // The setting is written to disk at once rather than waiting for a later config save.
            AppState.Config.Save();
        }
    }
}
