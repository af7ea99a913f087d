/*
 * Builds the hotkey-editing rows of the settings window and keeps the edited HotkeyActionConfig
 * objects in step with what the user types or clicks. A row is a label, a capture TextBox and a
 * clear button; key presses, extra mouse buttons and typed text become gesture strings such as
 * "Ctrl+Shift+A" or "Middle". Each accepted gesture is first checked against every other action's
 * key and mouse gestures, and is then stored, echoed to every other TextBox bound to the same
 * action id, and announced through HotkeysChanged. Modifier-protection rows swap their label for a
 * checkbox whose state is mirrored across every checkbox with the same config key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    static bool IsModifierProtectionHotkeyAction(string actionId)
    {
        // Compares ids case-insensitively, so "Foo" and "foo" both count as a modifier-protection
        // action.
        return ModifierProtectionHotkeys.Any(x => string.Equals(x.HotkeyActionId, actionId, StringComparison.OrdinalIgnoreCase));
    }

    void AddModifierProtectionHotkeySection(Panel rows, List<HotkeyActionConfig> actions)
    {
        var headerText = new TextBlock
        {
            FontWeight = FontWeight.Bold
        };
        // The bold header text is set through UiSafe.Do, the same way every later text assignment
        // in this file is made.
        UiSafe.Do(headerText, () => headerText.Text = Tr("hotkey_category_key_protection"));
        var s = new Border
        {
            Padding = new Thickness(4),
            Margin = new Thickness(0, 8, 0, 4),
            Child = headerText
        };
        var b = s;
        b.Classes.Add("hotkey-section-header");
        rows.Children.Add(b);
        // Rows are added in order: section header, column header, then one row per
        // ModifierProtectionHotkeys entry in that collection's order.
        rows.Children.Add(ModifierProtectionHotkeyHeader());
        foreach (var binding in ModifierProtectionHotkeys)
        {
            rows.Children.Add(EditableModifierProtectionHotkeyRow(binding, actions));
        }
    }

    Grid EditableModifierProtectionHotkeyRow(ModifierProtectionHotkeyBinding binding, List<HotkeyActionConfig> actions)
    {
        // Ensures the binding has a HotkeyActionConfig in the shared list before the row is built,
        // so the TextBox edits an object that other rows and HotkeysChanged listeners also see.
        var action = GetOrAddModifierProtectionHotkeyAction(binding, actions);
        var grid = EditableHotkeyRow(action, actions);
        // Child 0 is the action-name TextBlock that EditableHotkeyRow adds first; removing it
        // frees column 0 for the checkbox, which acts as the row label instead.
        if (grid.Children.Count > 0)
            grid.Children.RemoveAt(0);

        var checkBox = CreateModifierProtectionCheckBox(binding);
        Grid.SetColumn(checkBox, 0);
        grid.Children.Add(checkBox);
        return grid;
    }

    static HotkeyActionConfig GetOrAddModifierProtectionHotkeyAction(ModifierProtectionHotkeyBinding binding, List<HotkeyActionConfig> actions)
    {
        return GetOrAddHotkeyAction(actions, binding.HotkeyActionId, binding.Category, binding.DisplayName);
    }

    static HotkeyActionConfig GetOrAddHotkeyAction(List<HotkeyActionConfig> actions, string actionId, string category, string displayName)
    {
        // Looks up by id ignoring case; when a match exists, the existing object is returned and
        // the category and display name arguments are ignored.
        var action = actions.FirstOrDefault(x => string.Equals(x.Id, actionId, StringComparison.OrdinalIgnoreCase));
        if (action is not null)
            return action;

        // A new action starts with no gesture and gets DefaultIndex equal to the list length
        // before the add, e.g. a list of 3 actions gives DefaultIndex 3, placing it after every
        // action already present.
        action = new HotkeyActionConfig(actionId, category, displayName, string.Empty)
        {
            DefaultIndex = actions.Count
        };
        actions.Add(action);
        return action;
    }

    CheckBox CreateModifierProtectionCheckBox(ModifierProtectionHotkeyBinding binding)
    {
        var checkBox = new CheckBox
        {
            IsChecked = _config.GetBool(binding.ConfigKey),
            Margin = new Thickness(0, 0, 0, 5)
        };
        UiSafe.Do(checkBox, () => checkBox.Content = Tr(binding.LabelTranslationKey));
        // Registration wires the checkbox into per-key syncing and saving, so it must come after
        // the initial IsChecked is set; otherwise setting it would run the sync handler.
        RegisterModifierProtectionCheckBox(binding.ConfigKey, checkBox);
        return checkBox;
    }

    void RegisterModifierProtectionCheckBox(string configKey, CheckBox checkBox)
    {
        // Several checkboxes can share one config key; they are grouped in a list so a change to
        // one can be copied to the rest.
        if (!_modifierProtectionCheckBoxes.TryGetValue(configKey, out var checkBoxes))
        {
            checkBoxes = new List<CheckBox>();
            _modifierProtectionCheckBoxes[configKey] = checkBoxes;
        }
        checkBoxes.Add(checkBox);
        RegisterModifierProtectionSaveAction(configKey);
        // The handler captures this checkbox as the source, so syncing skips it and only updates
        // its siblings.
        checkBox.IsCheckedChanged += (_, _) => SyncModifierProtectionCheckBoxes(configKey, checkBox);
    }

    void RegisterModifierProtectionSaveAction(string configKey)
    {
        // HashSet.Add returns false for a key already seen, so only one save callback is passed to
        // Register per config key, however many checkboxes share it.
        if (!_modifierProtectionSaveRegistered.Add(configKey))
            return;

        Register(() =>
        {
            // Because siblings are kept equal by syncing, reading the first checkbox is enough; if
            // no checkbox is registered, the stored config value is written back unchanged.
            var isChecked = _modifierProtectionCheckBoxes.TryGetValue(configKey, out var checkBoxes) && checkBoxes.Count > 0
                ? checkBoxes[0].IsChecked == true
                : _config.GetBool(configKey);
            _config.SetBool(configKey, isChecked);
        });
    }

    void SyncModifierProtectionCheckBoxes(string configKey, CheckBox source)
    {
        // Setting IsChecked on a sibling raises its IsCheckedChanged, which calls back into this
        // method; the flag makes those nested calls return at once instead of re-entering.
        if (_syncingModifierProtectionCheckBoxes)
            return;

        var isChecked = source.IsChecked == true;
        _syncingModifierProtectionCheckBoxes = true;
        try
        {
            // The config value is written immediately on every toggle, not only through the save
            // callback.
            _config.SetBool(configKey, isChecked);
            if (!_modifierProtectionCheckBoxes.TryGetValue(configKey, out var checkBoxes))
                return;

            foreach (var checkBox in checkBoxes)
            {
                if (checkBox == source)
                    continue;
                UiSafe.Do(checkBox, () => checkBox.IsChecked = isChecked);
            }
        }
        finally
        {
            // Cleared in finally so that an exception while updating siblings cannot leave syncing
            // disabled for later toggles.
            _syncingModifierProtectionCheckBoxes = false;
        }
    }

    Grid EditableHotkeyRow(HotkeyActionConfig action, IReadOnlyList<HotkeyActionConfig> actions, string? displayNameOverride = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,130,32"),
            Margin = new Thickness(0, 0, 0, 2)
        };
        var actionText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // A caller-supplied name replaces the action's display name; otherwise
        // GetHotkeyDisplayName provides it.
        UiSafe.Do(actionText, () => actionText.Text = displayNameOverride ?? GetHotkeyDisplayName(action));
        grid.Children.Add(actionText);

        var gestureText = CreateHotkeyTextBox(action, actions);
        Grid.SetColumn(gestureText, 1);
        grid.Children.Add(gestureText);

        var clearButton = CreateHotkeyClearButton(action, gestureText, actions);
        Grid.SetColumn(clearButton, 2);
        grid.Children.Add(clearButton);
        return grid;
    }

    TextBox CreateHotkeyTextBox(HotkeyActionConfig action, IReadOnlyList<HotkeyActionConfig> actions, double width = 120, double height = 24, bool showWatermark = true)
    {
        var gestureText = new TextBox
        {
            Text = GetHotkeyText(action),
            Width = width,
            Height = height,
            TextAlignment = TextAlignment.Center
        };
        if (showWatermark)
            UiSafe.Do(gestureText, () => gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short"));
        // Registered by action id so later changes made here can be pushed to any other TextBox
        // showing the same action.
        RegisterHotkeyTextBox(action, gestureText);
        // Tunnel routing with handledEventsToo lets this handler see every key before the TextBox
        // edits its text, and setting Handled keeps the key from being typed into it.
        gestureText.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Delete and Backspace clear both the key and mouse gesture rather than editing the
            // text.
            if (e.Key is Key.Delete or Key.Back)
            {
                ClearHotkeyAction(action, gestureText, actions);
                e.Handled = true;
                return;
            }

            var gesture = FormatKeyGesture(e);
            // A modifier key pressed alone formats to an empty string and is ignored, so the user
            // can hold Ctrl or Shift before pressing the main key.
            if (!string.IsNullOrWhiteSpace(gesture))
            {
                if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicateAction))
                {
                    ShowHotkeyDuplicateMessage(gesture, duplicateAction!);
                    // On a clash the TextBox is reset to the action's current value and the action
                    // itself is left unchanged.
                    RestoreHotkeyTextBox(gestureText, action);
                    e.Handled = true;
                    return;
                }

                // A key gesture replaces any mouse gesture; an action holds one kind at a time
                // through this path.
                action.Gesture = gesture;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = gesture);
                SyncHotkeyTextBoxes(action, gestureText);
                NotifyHotkeysChanged(actions);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Only middle and extra mouse buttons produce a gesture; a left or right click formats to
        // empty and falls through to normal TextBox handling.
        gestureText.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var gesture = FormatMouseGesture(e, gestureText);
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicateAction))
            {
                ShowHotkeyDuplicateMessage(gesture, duplicateAction!);
                RestoreHotkeyTextBox(gestureText, action);
                e.Handled = true;
                return;
            }

            // Mirrors the key path: the mouse gesture replaces any key gesture.
            action.Gesture = string.Empty;
            action.MouseGesture = gesture;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Handles text typed or pasted directly into the box, applied once focus leaves.
        gestureText.LostFocus += (_, _) =>
        {
            var text = (gestureText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                ClearHotkeyAction(action, gestureText, actions);
                return;
            }

            // Unchanged text that still shows the current mouse binding is skipped, so leaving
            // focus does not move a mouse gesture into Gesture.
            if (string.Equals(text, action.MouseGesture, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(action.Gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, text, out var duplicateAction))
            {
                ShowHotkeyDuplicateMessage(text, duplicateAction!);
                RestoreHotkeyTextBox(gestureText, action);
                return;
            }

            action.Gesture = text;
            if (!string.IsNullOrWhiteSpace(text))
                action.MouseGesture = string.Empty;
            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
        };
        return gestureText;
    }

    Button CreateHotkeyClearButton(HotkeyActionConfig action, TextBox gestureText, IReadOnlyList<HotkeyActionConfig> actions)
    {
        var button = new Button
        {
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            Content = new global::Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(HotkeyClearPathData),
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                Classes = { "header-path-icon" },
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // The button clears through the same method as Delete and Backspace, so all clear paths
        // behave the same.
        button.Click += (_, _) => ClearHotkeyAction(action, gestureText, actions);
        return button;
    }

    void ClearHotkeyAction(HotkeyActionConfig action, TextBox gestureText, IReadOnlyList<HotkeyActionConfig> actions)
    {
        action.Gesture = string.Empty;
        action.MouseGesture = string.Empty;
        UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
        SyncHotkeyTextBoxes(action, gestureText);
        NotifyHotkeysChanged(actions);
    }

    void RegisterHotkeyTextBox(HotkeyActionConfig action, TextBox textBox)
    {
        // Actions without an id are never registered, so their TextBoxes are never synced.
        if (string.IsNullOrWhiteSpace(action.Id))
            return;

        if (!_hotkeyTextBoxes.TryGetValue(action.Id, out var textBoxes))
        {
            textBoxes = new List<TextBox>();
            _hotkeyTextBoxes[action.Id] = textBoxes;
        }

        textBoxes.Add(textBox);
    }

    void SyncHotkeyTextBoxes(HotkeyActionConfig action, TextBox source)
    {
        // The flag guards against re-entry in case setting Text on another box leads back here;
        // the source box is skipped because it already shows the new text.
        if (_syncingHotkeyTextBoxes || string.IsNullOrWhiteSpace(action.Id))
            return;
        if (!_hotkeyTextBoxes.TryGetValue(action.Id, out var textBoxes))
            return;

        // Reads the value once, preferring the key gesture over the mouse gesture, so every box
        // gets the same text.
        var text = GetHotkeyText(action);
        _syncingHotkeyTextBoxes = true;
        try
        {
            foreach (var textBox in textBoxes)
            {
                if (textBox == source)
                    continue;
                UiSafe.Do(textBox, () => textBox.Text = text);
            }
        }
        finally
        {
            _syncingHotkeyTextBoxes = false;
        }
    }

    void NotifyHotkeysChanged(IReadOnlyList<HotkeyActionConfig> actions)
    {
        HotkeysChanged?.Invoke(actions);
    }

    void ShowHotkeyDuplicateMessage(string gesture, HotkeyActionConfig existingAction)
    {
        var message = FormatHotkeyDuplicateMessage(gesture, existingAction);
        // The duplicate message is shown in UiUserIdTextBox in dark red.
        UiSafe.Do(UiUserIdTextBox, () =>
        {
            UiUserIdTextBox.Text = message;
            UiUserIdTextBox.Foreground = Brushes.DarkRed;
        });
    }

    static string FormatHotkeyDuplicateMessage(string gesture, HotkeyActionConfig existingAction)
    {
        return Tf("hotkeys_duplicate_hotkey", gesture, GetHotkeyDisplayName(existingAction));
    }

    static void RestoreHotkeyTextBox(TextBox textBox, HotkeyActionConfig action)
    {
        UiSafe.Do(textBox, () => textBox.Text = GetHotkeyText(action));
    }

    static string GetHotkeyText(HotkeyActionConfig action)
    {
        // The key gesture wins when both are set; with neither set this returns the mouse gesture
        // field as stored.
        return !string.IsNullOrWhiteSpace(action.Gesture) ? action.Gesture : action.MouseGesture;
    }

    static bool TryFindDuplicateHotkey(
        IEnumerable<HotkeyActionConfig> actions,
        HotkeyActionConfig currentAction,
        string gesture,
        out HotkeyActionConfig? duplicateAction)
    {
        var normalized = NormalizeHotkeyText(gesture);
        // Other actions are excluded by reference, and both their key and mouse gestures are
        // checked, so a key gesture can clash with another action's mouse gesture text.
        duplicateAction = actions.FirstOrDefault(action => action != currentAction
            && GetHotkeyValues(action).Any(value => NormalizeHotkeyText(value) == normalized));
        return duplicateAction is not null;
    }

    static (string Gesture, HotkeyActionConfig ExistingAction, HotkeyActionConfig CurrentAction)? FindDuplicateHotkey(IEnumerable<HotkeyActionConfig> actions)
    {
        // Scans all actions for the first pair sharing a normalized gesture and returns the
        // first-seen gesture text with both actions; for example, "ctrl+a" on action A then "Ctrl
        // + A" on B returns ("ctrl+a", A, B).
        var seen = new Dictionary<string, (string Gesture, HotkeyActionConfig Action)>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in actions)
        {
            foreach (var value in GetHotkeyValues(action))
            {
                var key = NormalizeHotkeyText(value);
                if (seen.TryGetValue(key, out var existing))
                    return (existing.Gesture, existing.Action, action);

                // Only reached for a new key, since a repeated key returns above.
                seen[key] = (value, action);
            }
        }
        return null;
    }

    static IEnumerable<string> GetHotkeyValues(HotkeyActionConfig action)
    {
        // Yields the key gesture first, then the mouse gesture, each trimmed, skipping blank ones.
        if (!string.IsNullOrWhiteSpace(action.Gesture))
            yield return action.Gesture.Trim();
        if (!string.IsNullOrWhiteSpace(action.MouseGesture))
            yield return action.MouseGesture.Trim();
    }

    static string NormalizeHotkeyText(string value)
    {
        // Splits on '+', drops empty parts, trims each and uppercases, e.g. "ctrl + shift+a"
        // becomes "CTRL+SHIFT+A"; because empties are dropped, "Ctrl++" becomes "CTRL".
        return string.Join("+", value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToUpperInvariant();
    }

    static string FormatKeyGesture(KeyEventArgs e)
    {
        var key = e.Key.ToString();
        // Pressing a left or right Ctrl, Alt or Shift key alone yields an empty gesture, which the
        // KeyDown handler ignores.
        if (string.IsNullOrWhiteSpace(key) || key is "LeftCtrl" or "RightCtrl" or "LeftAlt" or "RightAlt" or "LeftShift" or "RightShift")
            return string.Empty;

        var parts = new List<string>();
        var modifiers = GetEffectiveKeyModifiers(e);
        // Modifiers are always written in the order Ctrl, Alt, Shift, then the key, e.g.
        // Shift+Ctrl with A gives "Ctrl+Shift+A"; Meta is not included on this key path.
        if (modifiers.HasFlag(KeyModifiers.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift))
            parts.Add("Shift");
        parts.Add(NormalizeKeyName(key));
        return string.Join("+", parts);
    }

    static string FormatMouseGesture(PointerPressedEventArgs e, Visual relativeTo)
    {
        var buttonName = GetMouseHotkeyButtonName(e, relativeTo);
        if (string.IsNullOrWhiteSpace(buttonName))
            return string.Empty;

        // The mouse path uses FormatModifierParts, which also adds Meta, e.g. Ctrl held with the
        // middle button gives "Ctrl+Middle".
        var parts = FormatModifierParts(GetEffectivePointerModifiers(e));
        parts.Add(buttonName);
        return string.Join("+", parts);
    }

    static string GetMouseHotkeyButtonName(PointerPressedEventArgs e, Visual relativeTo)
    {
        var point = e.GetCurrentPoint(relativeTo);
        var properties = point.Properties;
        // The button that caused this press is checked first; if the update kind names none of
        // these, any middle or extra button currently held is used instead, in the order middle,
        // X1, X2.
        return properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => "Middle",
            PointerUpdateKind.XButton1Pressed => "Mouse X1",
            PointerUpdateKind.XButton2Pressed => "Mouse X2",
            _ when properties.IsMiddleButtonPressed => "Middle",
            _ when properties.IsXButton1Pressed => "Mouse X1",
            _ when properties.IsXButton2Pressed => "Mouse X2",
            _ => string.Empty
        };
    }

    static List<string> FormatModifierParts(KeyModifiers modifiers)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift))
            parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Meta))
            parts.Add("Meta");
        return parts;
    }

    static string NormalizeKeyName(string key)
    {
        return key switch
        {
            "OemOpenBrackets" or "Oem4" => "[",
            "OemCloseBrackets" or "Oem6" => "]",
            "Prior" => "PageUp",
            "Next" => "PageDown",
            _ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) => key[1].ToString(),
            _ => key
        };
    }

    static KeyModifiers GetEffectiveKeyModifiers(KeyEventArgs e)
    {
        // Key and pointer events both pass their reported modifiers through AddPhysicalModifiers,
        // so both capture paths build modifiers the same way.
        return AddPhysicalModifiers(e.KeyModifiers);
    }

    static KeyModifiers GetEffectivePointerModifiers(PointerEventArgs e)
    {
        return AddPhysicalModifiers(e.KeyModifiers);
    }
}
