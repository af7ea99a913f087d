using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.CoreAudioApi;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Drop-down lists show each item through ToString, so the label comes from T(Text) while Value
    /// holds the setting itself.
    /// </summary>
    private sealed record Option(string Value, string Text)
    {
        public override string ToString()
        {
            return T(Text);
        }
    }

    private sealed record AppVariantComboItem(string Id, string Text)
    {
        /// <summary>
        /// Unlike Option and IntOption, Text is shown as given, without passing through T.
        /// </summary>
        public override string ToString() => Text;
    }

    private sealed record ModifierProtectionHotkeyBinding(
        string ConfigKey,
        string HotkeyActionId,
        string LabelTranslationKey,
        string DisplayName,
        string Category);

    private sealed record AiModelHotkeyRow(
        HotkeyActionConfig Action,
        AiModelHotkeySelection Selection);

    /// <summary>
    /// Same as Option, but for integer settings.
    /// </summary>
    private sealed record IntOption(int Value, string Text)
    {
        public override string ToString()
        {
            return T(Text);
        }
    }
}
