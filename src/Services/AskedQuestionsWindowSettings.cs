/*
 * Holds the config keys, defaults and size limits for the asked-questions window, and reads its
 * visibility flag with DefaultVisible as the fallback.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class AskedQuestionsWindowSettings
{
    public const string VisibleKey = "ShowAskedQuestionsWindow";
    public const string AttachedKey = "AskedQuestionsWindowAttached";
    public const string WidthKey = "AskedQuestionsWindowWidth";
    public const string HeightKey = "AskedQuestionsWindowHeight";
    public const string LeftKey = "AskedQuestionsWindowLeft";
    public const string TopKey = "AskedQuestionsWindowTop";
    public const string ResizeEnabledKey = "AskedQuestionsWindowResizeEnabled";
    public const bool DefaultVisible = false;
    public const bool DefaultAttached = true;
    public const int DefaultWidth = 280;
    public const int DefaultHeight = 600;
    public const int MinimumWidth = 220;
    public const int MinimumHeight = 160;

    public static bool IsVisible(JsonConfigStore config)
    {
        // A null config throws here instead of falling back to DefaultVisible.
        ArgumentNullException.ThrowIfNull(config);
        return config.GetBool(VisibleKey, DefaultVisible);
    }
}
