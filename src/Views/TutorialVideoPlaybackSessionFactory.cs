using System;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views;

internal static class TutorialVideoPlaybackSessionFactory
{
    /// <summary>
    /// macOS plays through the native AVFoundation bridge; elsewhere the ffmpeg program decodes.
    /// </summary>
    public static ITutorialVideoPlaybackSession Create(string fullPath) =>
        OperatingSystem.IsMacOS()
            ? new MacAvFoundationTutorialVideoPlaybackSession(fullPath)
            : new FfmpegTutorialVideoPlaybackSession(fullPath);
}
