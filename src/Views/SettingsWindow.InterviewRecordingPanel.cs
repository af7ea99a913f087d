/*
 * Builds the interview-recording page of the settings window: a recording-library card, a template
 * picker with add, rename and delete buttons, and editors for recording options, plus helpers for
 * hotkey headers and names. The template combo's handler first writes the controls back into the
 * previously selected template, then loads the newly chosen one. A save action added to
 * _saveActions captures the current controls and writes the whole template list and the selected
 * index to _config. On Windows, the hotkey helpers add physically held modifiers to event
 * modifiers, and they turn hotkey ids into translation keys that fall back to the display name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Melvalin.Avalonia.Services;
using System;
using System.IO;
using System.Linq;

#pragma warning disable CS4014

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Adds to the event's flags any Ctrl, Alt or Shift key that the OS reports as physically held,
    /// checking the generic, left and right virtual keys so either side counts. Flags are only ORed
    /// in, never cleared, and off Windows the input comes back unchanged.
    /// </summary>
    private static global::Avalonia.Input.KeyModifiers AddPhysicalModifiers(global::Avalonia.Input.KeyModifiers modifiers)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return modifiers;
        }

        if (IsPhysicalKeyDown(VkControl) || IsPhysicalKeyDown(VkLControl) || IsPhysicalKeyDown(VkRControl))
        {
            modifiers |= global::Avalonia.Input.KeyModifiers.Control;
        }

        if (IsPhysicalKeyDown(VkMenu) || IsPhysicalKeyDown(VkLMenu) || IsPhysicalKeyDown(VkRMenu))
        {
            modifiers |= global::Avalonia.Input.KeyModifiers.Alt;
        }

        if (IsPhysicalKeyDown(VkShift) || IsPhysicalKeyDown(VkLShift) || IsPhysicalKeyDown(VkRShift))
        {
            modifiers |= global::Avalonia.Input.KeyModifiers.Shift;
        }

        return modifiers;
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit 0x8000 while the key is down; masking with it ignores the
    /// low "pressed since last call" bit, so only the current state counts.
    /// </summary>
    private static bool IsPhysicalKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Three columns: a stretching action column, a fixed 130 px hotkey column, and a 32 px column
    /// that gets no header cell here. Texts are set once in the initializers.
    /// </summary>
    private static Grid HotkeyHeader()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,130,32"),
            Margin = new(0, 0, 0, 4)
        };
        grid.Children.Add(new TextBlock
        {
            Text = Tr("hotkeys_action"),
            FontWeight = FontWeight.Bold
        });
        TextBlock keys = new()
        {
            Text = Tr("hotkeys_hotkey"),
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(keys, 1);
        grid.Children.Add(keys);
        return grid;
    }

    /// <summary>
    /// Same column layout as HotkeyHeader, but the texts are assigned through UiSafe.Do. The
    /// gesture header wraps, so a long label stays inside the 130 px column instead of widening it.
    /// </summary>
    private static Grid ModifierProtectionHotkeyHeader()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,130,32"),
            Margin = new(0, 0, 0, 4)
        };
        TextBlock action = new()
        {
            FontWeight = FontWeight.Bold
        };
        _ = UiSafe.Do(action, () => action.Text = Tr("hotkeys_action"));
        grid.Children.Add(action);
        TextBlock gesture = new()
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _ = UiSafe.Do(gesture, () => gesture.Text = Tr("hotkeys_toggle_hotkey"));
        Grid.SetColumn(gesture, 1);
        grid.Children.Add(gesture);
        return grid;
    }

    /// <summary>
    /// A translation equal to the key, compared case-insensitively, is treated as missing, and
    /// T(action.DisplayName) is used instead. For example, id "ToggleOverlay" looks up
    /// "hotkey_toggle_overlay".
    /// </summary>
    private static string GetHotkeyDisplayName(Melvalin.Avalonia.Services.HotkeyActionConfig action)
    {
        string key = ConvertHotkeyIdToTranslationKey(action.Id);
        string translation = Tr(key);
        return string.Equals(translation, key, StringComparison.OrdinalIgnoreCase) ? T(action.DisplayName) : translation;
    }

    /// <summary>
    /// Lowercases the id and puts an underscore before each uppercase letter except the first,
    /// after the "hotkey_" prefix. Consecutive capitals each get an underscore, so "OpenUI" becomes
    /// "hotkey_open_u_i". A null or empty id yields just "hotkey_".
    /// </summary>
    private static string ConvertHotkeyIdToTranslationKey(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "hotkey_";
        }

        System.Text.StringBuilder builder = new("hotkey_");

        for (int i = 0; i < id.Length; i++)
        {
            char ch = id[i];
            if (char.IsUpper(ch) && i > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString();
    }

    private Control BuildInterviewRecordingPanel()
    {
        // Runs before the template combo is filled and a template is loaded, both of which read
        // _interviewRecordingTemplates.
        EnsureInterviewRecordingTemplates();

        StackPanel panel = Section(Tr("interview_recording_title"));
        panel.Children.Add(BuildRecordingLibrarySection());

        StackPanel settingsPanel = Vertical(0);
        settingsPanel.Children.Add(BuildInterviewRecordingSettingsHeader());
        settingsPanel.Children.Add(Divider());
        settingsPanel.Children.Add(BuildInterviewRecordingTemplateRow());
        settingsPanel.Children.Add(Divider());

        settingsPanel.Children.Add(BuildInterviewRecordingHotkeyRow());

        // The false defaults here and the combo defaults below are only the initial states. The
        // template load near the end of this method runs after every editor field has been
        // assigned, since it fills these controls.
        _interviewRecordingAutoStartCheckBox = CheckRow("InterviewRecordingAutoStartEditor", Tr("interview_recording_auto_start"), false);
        settingsPanel.Children.Add(_interviewRecordingAutoStartCheckBox);

        _interviewRecordingIncludeWindowCheckBox = CheckRow("InterviewRecordingIncludeWindowEditor", Tr("interview_recording_include_program_window"), false);
        settingsPanel.Children.Add(_interviewRecordingIncludeWindowCheckBox);
        settingsPanel.Children.Add(WarningHint(Tr("interview_recording_include_program_window_hint")));

        // The monitor choices come from GetMonitorOptions, with 0 passed as the second argument.
        _interviewRecordingMonitorCombo = CreateIntCombo(GetMonitorOptions(), 0, 220);
        settingsPanel.Children.Add(LabeledControl(Tr("interview_recording_monitor"), _interviewRecordingMonitorCombo, 180));

        // Frame rates are listed from highest to lowest, with 30 passed as the second argument.
        _interviewRecordingFrameRateCombo = CreateIntCombo(
            [
                new(60, "60"),
                new(30, "30"),
                new(20, "20"),
                new(10, "10")
            ],
            30,
            120);
        settingsPanel.Children.Add(LabeledControl(Tr("interview_recording_frame_rate"), _interviewRecordingFrameRateCombo, 180));

        _interviewRecordingQualityCombo = CreateIntCombo(GetVideoQualityOptions(), 28, 180);
        settingsPanel.Children.Add(LabeledControl(Tr("interview_recording_video_quality"), _interviewRecordingQualityCombo, 180));

        _interviewRecordingQualityInfoTextBlock = new TextBlock
        {
            Margin = new(0, 2, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        _interviewRecordingQualityInfoTextBlock.Classes.Add("hint-text");
        settingsPanel.Children.Add(_interviewRecordingQualityInfoTextBlock);

        // Monitor, frame rate, quality and audio bitrate all refresh the quality info text.
        // Microphone gain does not.
        _interviewRecordingMonitorCombo.SelectionChanged += (_, _) => UpdateInterviewRecordingQualityInfo();
        _interviewRecordingFrameRateCombo.SelectionChanged += (_, _) => UpdateInterviewRecordingQualityInfo();
        _interviewRecordingQualityCombo.SelectionChanged += (_, _) => UpdateInterviewRecordingQualityInfo();

        _interviewRecordingAudioBitrateCombo = CreateIntCombo(
            [
                new(64, "64"),
                new(96, "96"),
                new(128, "128"),
                new(160, "160"),
                new(192, "192"),
                new(256, "256")
            ],
            128,
            120);
        _interviewRecordingAudioBitrateCombo.SelectionChanged += (_, _) => UpdateInterviewRecordingQualityInfo();
        settingsPanel.Children.Add(LabeledControl(Tr("interview_recording_audio_bitrate"), _interviewRecordingAudioBitrateCombo, 180));

        // Builds sixteen options with values 1 to 16, shown as "1×" through "16×", with 8 passed
        // as the second argument.
        _interviewRecordingMicrophoneGainCombo = CreateIntCombo(
            Enumerable.Range(1, 16)
                .Select(value => new IntOption(value, value + "×"))
                .ToArray(),
            8,
            120);
        settingsPanel.Children.Add(LabeledControl(Tr("interview_recording_microphone_gain"), _interviewRecordingMicrophoneGainCombo, 180));

        settingsPanel.Children.Add(BuildInterviewRecordingFolderRow());

        Border settingsFrame = Frame(settingsPanel);
        settingsFrame.Classes.Add("recording-settings-card");
        panel.Children.Add(settingsFrame);

        LoadInterviewRecordingTemplateIntoControls(_lastInterviewRecordingTemplateIndex);

        // First copies the live control values into the current template, so edits made since the
        // last template switch are included. Only then does it persist the list and the selected
        // index.
        _saveActions.Add(() =>
        {
            SaveCurrentInterviewRecordingTemplateFromControls();
            // The null-forgiving operator relies on the template list having been set before this
            // save action runs.
            _config.SetList(
                "InterviewRecordingTemplates",
                _interviewRecordingTemplates!);

            _config.SetInt(
                "SelectedInterviewRecordingTemplateIndex",
                GetSelectedInterviewRecordingTemplateIndex());

            return null;
        });

        return panel;
    }

    /// <summary>
    /// A card with three columns: an auto-sized icon, a stretching title-and-description column,
    /// and an auto-sized button that opens the recording library. The texts are set through
    /// UiSafe.Do.
    /// </summary>
    private Control BuildRecordingLibrarySection()
    {
        // The path data draws a rounded rectangle with a play triangle inside it. It is stretched
        // uniformly to 22 px and shifted down 1.5 px within the blue 46 px tile.
        global::Avalonia.Controls.Shapes.Path icon = new()
        {
            Width = 22,
            Height = 22,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            RenderTransform = new TranslateTransform(0, 1.5),
            Stretch = Stretch.Uniform,
            Fill = Brushes.White,
            Data = Geometry.Parse("M4,4 H20 C21.1,4 22,4.9 22,6 V18 C22,19.1 21.1,20 20,20 H4 C2.9,20 2,19.1 2,18 V6 C2,4.9 2.9,4 4,4 M9,8 V16 L16,12 Z")
        };

        Border iconBorder = new()
        {
            Width = 46,
            Height = 46,
            CornerRadius = new(13),
            Background = new SolidColorBrush(Color.Parse("#FF2563EB")),
            Child = icon,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

        TextBlock title = new()
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Margin = new(0, 0, 0, 3)
        };
        title.Classes.Add("recording-library-title");
        _ = UiSafe.Do(title, () => title.Text = Tr("interview_recording_library_section_title"));

        TextBlock description = new()
        {
            FontSize = 11,
            MaxWidth = 330,
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("recording-library-description");
        _ = UiSafe.Do(description, () => description.Text = Tr("interview_recording_library_section_description"));

        Button libraryButton = new()
        {
            Height = 36,
            Padding = new(16, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        libraryButton.Classes.Add("recording-library-action");
        _ = UiSafe.Do(libraryButton, () => libraryButton.Content = Tr("interview_recording_library_button"));
        // The handler awaits OpenRecordingLibraryAsync, so any exception it throws surfaces inside
        // this async void event handler.
        libraryButton.Click += async (_, _) => await OpenRecordingLibraryAsync();

        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        row.Children.Add(iconBorder);

        StackPanel textPanel = new()
        {
            Margin = new(13, 0, 14, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        textPanel.Children.Add(title);
        textPanel.Children.Add(description);
        Grid.SetColumn(textPanel, 1);
        row.Children.Add(textPanel);

        Grid.SetColumn(libraryButton, 2);
        row.Children.Add(libraryButton);

        Border card = new()
        {
            Padding = new(14),
            Margin = new(0, 0, 0, 14),
            Child = row
        };
        card.Classes.Add("recording-library-card");

        return card;
    }

    /// <summary>
    /// Static, because it uses no instance state. A 4 px slate accent bar sits beside a stacked
    /// title and description, which are vertically centred against it.
    /// </summary>
    private static Control BuildInterviewRecordingSettingsHeader()
    {
        Border accent = new()
        {
            Width = 4,
            Height = 36,
            CornerRadius = new(2),
            Background = new SolidColorBrush(Color.Parse("#FF64748B")),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

        TextBlock title = new()
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new(0, 0, 0, 2)
        };
        title.Classes.Add("recording-settings-title");
        _ = UiSafe.Do(title, () => title.Text = Tr("interview_recording_settings_section_title"));

        TextBlock description = new()
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("recording-settings-description");
        _ = UiSafe.Do(description, () => description.Text = Tr("interview_recording_settings_section_description"));

        StackPanel row = new()
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 11
        };
        row.Children.Add(accent);
        row.Children.Add(new StackPanel
        {
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                title,
                description
            }
        });

        return row;
    }

    /// <summary>
    /// Creates the template combo and stores it in _interviewRecordingTemplateCombo before wiring
    /// the handler and buttons, and returns the labelled row.
    /// </summary>
    private Control BuildInterviewRecordingTemplateRow()
    {
        _interviewRecordingTemplateCombo = new ComboBox
        {
            Width = 230,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left
        };

        // Order matters here. The old template is saved at _lastInterviewRecordingTemplateIndex
        // before that index is overwritten, and only then is the new template loaded. Otherwise
        // edits would be lost or written into the wrong template. The
        // _updatingInterviewRecordingTemplateUi flag skips all of this during programmatic
        // updates.
        _interviewRecordingTemplateCombo.SelectionChanged += (_, _) =>
        {
            if (_updatingInterviewRecordingTemplateUi)
            {
                return;
            }

            SaveInterviewRecordingTemplateAt(_lastInterviewRecordingTemplateIndex);

            int newIndex = GetSelectedInterviewRecordingTemplateIndex();
            _lastInterviewRecordingTemplateIndex = newIndex;
            LoadInterviewRecordingTemplateIntoControls(newIndex);
        };

        // The add button gets a 6 px left margin so it sits slightly apart from the combo. The
        // rename and delete buttons use 4 px.
        Button addButton = RecordingTemplateGlyphButton("➕", 6);
        Button renameButton = RecordingTemplateGlyphButton("📝", 4);
        Button deleteButton = RecordingTemplateGlyphButton("🗑", 4);

        addButton.Click += async (_, _) => await AddInterviewRecordingTemplateAsync();
        renameButton.Click += async (_, _) => await RenameInterviewRecordingTemplateAsync();
        // Deletion runs synchronously, with no awaited step, unlike add and rename.
        deleteButton.Click += (_, _) => DeleteCurrentInterviewRecordingTemplate();

        // The SelectionChanged handler is already attached, so any selection change raised while
        // the combo is refilled passes through the _updatingInterviewRecordingTemplateUi guard.
        RefreshInterviewRecordingTemplateCombo(_lastInterviewRecordingTemplateIndex);

        StackPanel row = new()
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Margin = new(0, 0, 0, 10),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

        row.Children.Add(Label(Tr("interview_recording_template"), 180));
        row.Children.Add(_interviewRecordingTemplateCombo);
        row.Children.Add(addButton);
        row.Children.Add(renameButton);
        row.Children.Add(deleteButton);
        return row;
    }

    /// <summary>
    /// A 20 px left margin indents the hint under the preceding checkbox. The SemiBold weight and
    /// warning brush set it apart from the normal hint-text style.
    /// </summary>
    private static TextBlock WarningHint(string text)
    {
        TextBlock hint = new()
        {
            Margin = new(20, 0, 0, 10),
            FontWeight = FontWeight.SemiBold,
            Foreground = Melvalin.Avalonia.Services.ApplicationThemeService.WarningBrush,
            TextWrapping = TextWrapping.Wrap
        };
        _ = UiSafe.Do(hint, () => hint.Text = text);
        return hint;
    }

    /// <summary>
    /// Tiny 18 by 18 icon buttons with zero padding, so the glyph fills the button. The leftMargin
    /// parameter sets the spacing to the previous control, and the right margin is fixed at 5.
    /// </summary>
    private static Button RecordingTemplateGlyphButton(string glyph, double leftMargin = 4)
    {
        TextBlock label = new();
        label.Classes.Add("header-icon-text");
        _ = UiSafe.Do(label, () => label.Text = glyph);
        Button button = new()
        {
            Width = 18,
            Height = 18,
            Margin = new(leftMargin, 0, 5, 0),
            Padding = new(0),
            Content = label
        };
        button.Classes.Add("header-icon");
        return button;
    }
}
