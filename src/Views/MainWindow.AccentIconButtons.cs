/*
 * Declares the recording video playback states and, in the main window's partial class, lists the
 * window's accent icon buttons so they can be handled as a group.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Loading, playing and failure states of a recording video, with Empty as the default value 0.
/// </summary>
internal enum RecordingVideoPlaybackState
{
    Empty,
    Loading,
    Ready,
    Playing,
    Paused,
    Ended,
    Failed
}

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    /// <summary>
    /// An iterator yielding sixteen buttons in fixed order: SettingsButton, then the Mini-prefixed
    /// buttons, then the full-size ones and the window controls. Each field is read only when
    /// enumeration reaches it, so every pass sees the controls as they are at that moment.
    /// </summary>
    private IEnumerable<AccentIconButton> EnumerateAccentIconButtons()
    {
        yield return SettingsButton;
        yield return MiniToggleStartButton;
        yield return MiniToggleAudioSourceButton;
        yield return MiniScreenshotButton;
        yield return MiniCodeReviewButton;
        yield return MiniShowHistoryButton;
        yield return MiniAskedQuestionsToggleButton;
        yield return MiniUpdateButton;
        yield return MiniAnswerModeHeaderButton;
        yield return ToggleAudioSourceButton;
        yield return AnswerModeHeaderButton;
        yield return AskedQuestionsToggleButton;
        yield return ShowHistoryButton;
        yield return ResizeButton;
        yield return RestoreButton;
        yield return CloseButton;
    }
}
