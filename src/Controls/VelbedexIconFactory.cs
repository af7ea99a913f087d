/*
 * Creates the outline icons used across the controls. Create sizes an icon as a square, centres it
 * vertically and, when a brush resource key is given, binds its foreground to that resource, so
 * the colour follows resource changes such as theme switches. Navigation maps a settings section
 * name to an icon kind and builds a smaller icon from it, with spacing on the right for the text
 * that follows.
 */
using System;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Melvalin.Avalonia.Controls;

internal static class VelbedexIconFactory
{
	public static OutlineIcon Create(OutlineIconKind kind, double size = 18,
		string? brushKey = null)
	{
		var icon = new OutlineIcon
		{
			Kind = kind,
			Width = size,
			Height = size,
			VerticalAlignment = VerticalAlignment.Center
		};
		// With no key the foreground is left unbound and keeps whatever the icon's own default or
		// style provides.
		if (brushKey != null)
			icon.Bind(OutlineIcon.ForegroundProperty,
				new DynamicResourceExtension(brushKey));
		return icon;
	}

	public static OutlineIcon Navigation(string section)
	{
		// The names must match exactly, because any other string throws. Some kinds are shared:
		// Tutorials and InterviewRecording both use Video, and Chat and Support both use Chat.
		OutlineIconKind kind = section switch
		{
			"Balance" => OutlineIconKind.Wallet,
			"General" => OutlineIconKind.Settings,
			"Templates" => OutlineIconKind.Clipboard,
			"Tutorials" => OutlineIconKind.Video,
			"AiModels" => OutlineIconKind.Brain,
			"SttModel" => OutlineIconKind.Microphone,
			"Appearance" => OutlineIconKind.Palette,
			"Chat" => OutlineIconKind.Chat,
			"Clarifications" => OutlineIconKind.Sparkles,
			"ShotMonitor" => OutlineIconKind.Camera,
			"InterviewRecording" => OutlineIconKind.Video,
			"Audio" => OutlineIconKind.Volume,
			"Hotkeys" => OutlineIconKind.Keyboard,
			"Advisor" => OutlineIconKind.Lock,
			"Telegram" => OutlineIconKind.Send,
			"Teleprompter" => OutlineIconKind.Scroll,
			"Knowledge" => OutlineIconKind.Book,
			"Stealth" => OutlineIconKind.Shield,
			"ShareSessions" => OutlineIconKind.History,
			"PersonalAccount" => OutlineIconKind.Person,
			"Support" => OutlineIconKind.Chat,
			"Logout" => OutlineIconKind.Logout,
			_ => throw new ArgumentOutOfRangeException(nameof(section),
				section,
				"Unknown settings section")
		};
		OutlineIcon icon = Create(kind, 16);
		// The 8-pixel right margin separates the icon from the section text beside it.
		icon.Margin = new global::Avalonia.Thickness(0, 0, 8, 0);
		return icon;
	}
}
