/*
 * Keeps one or more toggle buttons showing the current audio capture source and switches among
 * microphone, speaker and the combined source. Clicks and explicit selections both go through
 * SwitchSourceAsync. It admits one switch at a time, debounces cycling clicks, writes the choice
 * to persistent and runtime config, and redraws every registered button. During a session it also
 * asks the recognize service to reload its audio sources. The combined source can only be chosen
 * while no session runs, and a session already using it can't be switched. After each redraw
 * StateChanged is raised, so other UI can read CurrentSource and IsSwitching.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Geometry = Avalonia.Media.Geometry;
using Path = Avalonia.Controls.Shapes.Path;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace Melvalin.Avalonia.Services
{
    internal sealed class AudioSourceToggleController
    {
        /// <summary>
        /// Regular buttons use these font sizes for emoji text. Mini buttons also get a font size,
        /// but the two Mini*IconSize values set the box their vector icons are drawn in.
        /// </summary>
        private const double SingleIconFontSize = 24;
        private const double DualIconFontSize = 18;
        private const double MiniSingleIconFontSize = 28;
        private const double MiniDualIconFontSize = 20;
        private const double MiniSingleIconSize = 22;
        private const double MiniDualIconSize = 18;
        private const double IconTextMargin = 0;
        private const string SpeakerIcon = "🔊";
        private const string MicrophoneIcon = "🎙";
        private const string DualIcon = "🔊🎙";
        /// <summary>
        /// Only cycling clicks are debounced; an explicit SelectSourceAsync call bypasses this
        /// interval.
        /// </summary>
        private static readonly TimeSpan SwitchDebounceInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Path data for the mini buttons, stroked with a transparent fill by CreateMiniIcon.
        /// </summary>
        private static readonly Geometry MiniSpeakerIconData = Geometry.Parse("M11,5 L6,9 H2 V15 H6 L11,19 Z M15.5,8.5 A5,5 0 0 1 15.5,15.5 M19,5 A10,10 0 0 1 19,19");
        private static readonly Geometry MiniMicrophoneIconData = Geometry.Parse("M12,2 A3,3 0 0 0 9,5 V11 A3,3 0 0 0 15,11 V5 A3,3 0 0 0 12,2 M19,10 V11 A7,7 0 0 1 5,11 V10 M12,18 V22 M8,22 H16");

        private readonly List<Button> _toggleAudioSourceButtons = new();
        private readonly Func<RecognizeService> _recognizeServiceAccessor;
        /// <summary>
        /// Acquired with a zero timeout, so a switch requested while another runs is dropped, not
        /// queued.
        /// </summary>
        private readonly SemaphoreSlim _switchGate = new(1, 1);
        /// <summary>
        /// MinValue means the first click is never debounced.
        /// </summary>
        private DateTime _lastSwitchAt = DateTime.MinValue;
        /// <summary>
        /// True only while the recognizer reloads its sources; it disables the buttons and makes
        /// CanSelectSource return false.
        /// </summary>
        private bool _isSwitching;

        /// <summary>
        /// Falls back to reloading the config when no runtime config is loaded yet.
        /// </summary>
        public AudioSourceType CurrentSource => (AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true)).AudioSourceType;
        public bool IsSwitching => _isSwitching;

        public event Action StateChanged;

        public AudioSourceToggleController(Button toggleAudioSourceButton, Func<RecognizeService> recognizeServiceAccessor)
        {
            _recognizeServiceAccessor = recognizeServiceAccessor;
            AddButton(toggleAudioSourceButton);
            RefreshFromConfig();
        }

        public void AddButton(Button button)
        {
            // Compares references; a button added twice is ignored and triggers no redraw.
            if (_toggleAudioSourceButtons.Any(x => x == button))
                return;

            _toggleAudioSourceButtons.Add(button);
            // A newly added button immediately shows the current source.
            RefreshFromConfig();
        }

        public void RefreshFromConfig()
        {
            var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
            UpdateButtonContent(runtimeConfig.AudioSourceType);
        }

        public Task HandleClickAsync()
        {
            // A null target means cycle to the next source.
            return SwitchSourceAsync(null);
        }

        /// <summary>
        /// Cycles the source like a click when the guard lets this activation through.
        /// </summary>
        public void Activate(Func<bool> canHandle)
        {
            // The guard is checked synchronously. The switch runs without being awaited, and
            // SafeTask receives the task with this label.
            if (canHandle())
                SafeTask.FireAndForget(HandleClickAsync(), nameof(AudioSourceToggleController) + ".Activate");
        }

        public Task SelectSourceAsync(AudioSourceType source)
        {
            // The check runs before any task exists, so the exception reaches the caller directly,
            // not through the returned task.
            if (!Enum.IsDefined(typeof(AudioSourceType), source))
                throw new ArgumentOutOfRangeException(nameof(source));

            return SwitchSourceAsync(source);
        }

        public bool CanSelectSource(AudioSourceType source)
        {
            // During a session neither the current nor the target source may be combined. For
            // example, a session on SPEAKER may move to MICROPHONE but not to
            // SPEAKER_AND_MICROPHONE.
            return !_isSwitching
                && (!AppState.SessionInProgress
                    || (CurrentSource != AudioSourceType.SPEAKER_AND_MICROPHONE
                        && source != AudioSourceType.SPEAKER_AND_MICROPHONE));
        }

        private async Task SwitchSourceAsync(AudioSourceType? selectedSource)
        {
            // Returns false at once if another switch holds the gate.
            if (!await _switchGate.WaitAsync(0).ConfigureAwait(false))
            {
                LogHelper.Log("[UserAction] Audio source switch skipped: previous switch is still running");
                return;
            }

            try
            {
                var now = DateTime.UtcNow;
                // Two clicks 100 ms apart: the second is skipped. Two clicks 300 ms apart: both
                // switch.
                if (!selectedSource.HasValue && now - _lastSwitchAt < SwitchDebounceInterval)
                {
                    LogHelper.Log("[UserAction] Audio source switch skipped: debounce");
                    return;
                }

                // Stamped before the checks below, so a no-op or refused switch still restarts the
                // debounce window.
                _lastSwitchAt = now;

                var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
                // A combined-source session can't be left mid-session; redrawing keeps the button
                // disabled.
                if (AppState.SessionInProgress && runtimeConfig.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE)
                {
                    LogHelper.Log("[UserAction] Audio source switch skipped during active combined-source session");
                    UpdateButtonContent(runtimeConfig.AudioSourceType);
                    return;
                }

                var sessionInProgress = AppState.SessionInProgress;
                // Idle cycle is MICROPHONE → SPEAKER → SPEAKER_AND_MICROPHONE → MICROPHONE. During
                // a session it alternates SPEAKER and MICROPHONE.
                var nextSource = selectedSource
                    ?? (sessionInProgress
                        ? NextActiveSessionSource(runtimeConfig.AudioSourceType)
                        : NextIdleSource(runtimeConfig.AudioSourceType));

                // Nothing is saved, but the finally block still redraws and releases the gate.
                if (nextSource == runtimeConfig.AudioSourceType)
                    return;

                // The gate guarantees no other switch runs, so this only refuses a combined target
                // during a session.
                if (!CanSelectSource(nextSource))
                {
                    LogHelper.Log("[UserAction] Combined audio source can only be selected before starting a session");
                    return;
                }

                LogHelper.Log($"[UserAction] Audio source changed. from={runtimeConfig.AudioSourceType}, to={nextSource}, sessionInProgress={sessionInProgress}");
                // When idle the config is written synchronously. During a session the write is
                // queued, so the reload below starts without waiting for it.
                SaveAudioSource(nextSource, saveImmediately: !sessionInProgress);
                UpdateButtonContent(nextSource);

                if (sessionInProgress)
                {
                    // If no recognize service is available, only the config changes and no reload
                    // happens.
                    var recognizeService = _recognizeServiceAccessor();
                    if (recognizeService != null)
                    {
                        LogHelper.Log("[ProgramAction] Reloading recognition audio sources after user switch");
                        // The flag is set before redrawing so the buttons are disabled for the
                        // whole reload.
                        _isSwitching = true;
                        UpdateButtonContent(nextSource);
                        // Awaited inside the gate, so no further switch is admitted until the
                        // reload finishes.
                        await Task.Run(() => recognizeService.ReloadAudioSourcesFromConfigAsync(nextSource)).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions. It clears the flag,
                // redraws from config (re-enabling the buttons) and releases the gate.
                _isSwitching = false;
                RefreshFromConfig();
                _switchGate.Release();
            }
        }

        private void UpdateButtonContent(AudioSourceType source)
        {
            // Unknown enum values fall back to the microphone icon.
            var icon = source switch
            {
                AudioSourceType.MICROPHONE => MicrophoneIcon,
                AudioSourceType.SPEAKER => SpeakerIcon,
                AudioSourceType.SPEAKER_AND_MICROPHONE => DualIcon,
                _ => MicrophoneIcon
            };

            foreach (var button in _toggleAudioSourceButtons)
            {
                UiSafe.Do(button, () =>
                {
                    var isDualIcon = string.Equals(icon, DualIcon, StringComparison.Ordinal);
                    // Mini buttons are recognised by their style class.
                    var isMiniButton = button.Classes.Contains("mini-header-button");

                    button.FontFamily = new FontFamily("Segoe UI");
                    button.FontSize = isMiniButton
                        ? (isDualIcon ? MiniDualIconFontSize : MiniSingleIconFontSize)
                        : (isDualIcon ? DualIconFontSize : SingleIconFontSize);
                    button.Padding = new Thickness(0);
                    // Mini buttons get stroked vector icons; other buttons get emoji text scaled
                    // inside a Viewbox.
                    button.Content = isMiniButton
                        ? CreateMiniIconContent(source)
                        : CreateIconContent(icon, isMiniButton, isDualIcon);
                    // Mirrors CanSelectSource for the shown source: disabled while switching, or
                    // for a combined source during a session.
                    button.IsEnabled = !_isSwitching
                        && (!AppState.SessionInProgress || source != AudioSourceType.SPEAKER_AND_MICROPHONE);
                });
            }

            // Raised once per update, after the per-button updates have been handed to UiSafe.
            UiSafe.Do(() => StateChanged?.Invoke());
        }

        private static Viewbox CreateIconContent(string icon, bool isMiniButton, bool isDualIcon)
        {
            var fontSize = isMiniButton
                ? (isDualIcon ? MiniDualIconFontSize : MiniSingleIconFontSize)
                : (isDualIcon ? DualIconFontSize : SingleIconFontSize);
            var text = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = fontSize,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, IconTextMargin)
            };

            // Stretch.Uniform scales the text to fit the box without distorting it.
            return new Viewbox
            {
                Width = isMiniButton ? 30 : 38,
                Height = isMiniButton ? 30 : 34,
                Stretch = Stretch.Uniform,
                Child = text
            };
        }

        private static Control CreateMiniIconContent(AudioSourceType source)
        {
            // With unified colour design the configured header accent brush is used. Otherwise the
            // header audio icon colour comes from the palette of the Theme setting, which defaults
            // to Light.
            var iconBrush = ApplicationAppearanceSettings.UseUnifiedColorDesign
                ? ApplicationThemeService.CreateConfiguredMainHeaderAccentBrush()
                : ApplicationThemeService.CreateBrush(
                    ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light")).MainHeaderAudioIcon,
                    "#000000");

            // The combined source shows both icons side by side at the smaller dual size.
            if (source == AudioSourceType.SPEAKER_AND_MICROPHONE)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(CreateMiniIcon(MiniSpeakerIconData, MiniDualIconSize, iconBrush));
                panel.Children.Add(CreateMiniIcon(MiniMicrophoneIconData, MiniDualIconSize, iconBrush));

                return panel;
            }

            // Any source other than SPEAKER draws the microphone.
            return CreateMiniIcon(source == AudioSourceType.SPEAKER ? MiniSpeakerIconData : MiniMicrophoneIconData, MiniSingleIconSize, iconBrush);
        }

        private static Viewbox CreateMiniIcon(Geometry data, double size, IBrush iconBrush)
        {
            var icon = new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform
            };
            // The Path keeps a fixed 24-unit size, and the Viewbox scales it down to the requested
            // size.
            icon.Child = new Path
            {
                Width = SingleIconFontSize,
                Height = SingleIconFontSize,
                Data = data,
                Fill = Brushes.Transparent,
                Stroke = iconBrush,
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };

            return icon;
        }

        /// <summary>
        /// Never yields the combined source, which is barred during a session.
        /// </summary>
        private static AudioSourceType NextActiveSessionSource(AudioSourceType source)
        {
            return source switch
            {
                AudioSourceType.SPEAKER => AudioSourceType.MICROPHONE,
                AudioSourceType.MICROPHONE => AudioSourceType.SPEAKER,
                _ => AudioSourceType.MICROPHONE
            };
        }

        /// <summary>
        /// Three-step cycle used when no session is running.
        /// </summary>
        private static AudioSourceType NextIdleSource(AudioSourceType source)
        {
            return source switch
            {
                AudioSourceType.MICROPHONE => AudioSourceType.SPEAKER,
                AudioSourceType.SPEAKER => AudioSourceType.SPEAKER_AND_MICROPHONE,
                AudioSourceType.SPEAKER_AND_MICROPHONE => AudioSourceType.MICROPHONE,
                _ => AudioSourceType.MICROPHONE
            };
        }

        private static void SaveAudioSource(AudioSourceType source, bool saveImmediately)
        {
            // Updating the runtime config too lets CurrentSource and RefreshFromConfig see the new
            // value before the file is saved.
            AppState.Config.SetInt("AudioSourceType", (int)source);
            AppState.RuntimeConfig.AudioSourceType = source;

            if (saveImmediately)
            {
                AppState.Config.Save();
                return;
            }

            // Queued without being awaited; the caller continues at once.
            SafeTask.Run(() => AppState.Config.Save(), "AudioSourceToggleController.SaveAudioSource");
        }
    }
}
