/*
 * Builds a modal dialog that shows a title and either a message or any control, and closes with
 * true from OK or false from Cancel. Public factories pick one of the private constructors, and
 * text dialogs all end in one main constructor. That constructor translates or normalizes the
 * texts, applies the warning style and sets the button captions inside UiSafe.Do. Each dialog
 * activates itself once it is opened.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

public partial class MessageDialogWindow : ProtectedWindow
{
    private enum DialogStyle
    {
        Default,
        Warning
    }

    public MessageDialogWindow() : this("training_window_title", string.Empty)
    {
    }

    public MessageDialogWindow(string titleKey, string messageKey) : this(titleKey, messageKey, true)
    {
    }

    public static MessageDialogWindow CreateWithText(string title, string message)
    {
        return new MessageDialogWindow(title, message, translate: false);
    }

    public static MessageDialogWindow CreateWithText(string title, string message, Func<Uri, Task>? openLinkAsync)
    {
        return new MessageDialogWindow(title, message, translate: false, DialogStyle.Default, showCancel: false, openLinkAsync);
    }

    public static MessageDialogWindow CreateConfirmationWithText(string title, string message)
    {
        return new MessageDialogWindow(title, message, translate: false, DialogStyle.Default, showCancel: true);
    }

    internal static MessageDialogWindow CreateDestructiveConfirmation(string title, string message, string confirmText)
    {
        // The UiSafe.Do block below runs after the constructor has set the "ok" caption, so
        // confirmText replaces it. Focus starts on Cancel rather than on the destructive OK
        // button.
        var dialog = new MessageDialogWindow(title, message, translate: false, DialogStyle.Warning, showCancel: true);
        UiSafe.Do(dialog, () =>
        {
            dialog.OkButton.Content = confirmText;
            dialog.OkButton.Classes.Add("destructive");
            dialog.CancelButton.IsCancel = true;
        });
        dialog.Opened += (_, _) => dialog.CancelButton.Focus();
        return dialog;
    }

    public static MessageDialogWindow CreateWithContent(string title, Control content)
    {
        return new MessageDialogWindow(title, content);
    }

    public static MessageDialogWindow CreateWarning(string titleKey, string messageKey)
    {
        return new MessageDialogWindow(titleKey, messageKey, translate: true, DialogStyle.Warning);
    }

    private MessageDialogWindow(string title, string message, bool translate)
        : this(title, message, translate, DialogStyle.Default)
    {
    }

    private MessageDialogWindow(string title, string message, bool translate, DialogStyle dialogStyle)
        : this(title, message, translate, dialogStyle, showCancel: false)
    {
    }

    /// <summary>
    /// Styling is applied before the texts are set. The message only goes through link rendering in
    /// Default style.
    /// </summary>
    private MessageDialogWindow(string title, string message, bool translate, DialogStyle dialogStyle, bool showCancel, Func<Uri, Task>? openLinkAsync = null)
    {
        InitializeComponent();

        UiSafe.Do(this, () =>
        {
            ApplyDialogStyle(dialogStyle);
            // Translated texts skip NormalizeText, so only raw text has its escaped line breaks
            // converted.
            Title = translate ? TranslationManager.GetUiTranslation(title) : NormalizeText(title);
            TitleText.Text = Title;
            // Warning dialogs get useLinks false, so their message is set as plain text without
            // link handling.
            SetMessageText(translate ? TranslationManager.GetUiTranslation(message) : NormalizeText(message), dialogStyle == DialogStyle.Default, openLinkAsync);

            OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
            CancelButton.Content = TranslationManager.GetUiTranslation("cancel");
            CancelButton.IsVisible = showCancel;
            if (showCancel)
            {
                OkButton.Content = TranslationManager.GetUiTranslation("ok");
            }
        });

        Opened += (_, _) => Activate();
    }

    /// <summary>
    /// The title is not translated, only normalized. No style is applied, and Cancel stays hidden,
    /// so only OK can return a result here.
    /// </summary>
    private MessageDialogWindow(string title, Control content)
    {
        InitializeComponent();

        UiSafe.Do(this, () =>
        {
            Title = NormalizeText(title);
            TitleText.Text = Title;
            MessageContentHost.Content = content;

            OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
            CancelButton.IsVisible = false;
        });

        Opened += (_, _) => Activate();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The value passed to Close becomes the dialog result: true here, false from Cancel.
        Close(true);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private static string NormalizeText(string text)
    {
        // Replaces the two-character sequence backslash-n with the platform newline, so "a\\nb"
        // becomes "a" and "b" on separate lines. Null or empty text is returned unchanged.
        return string.IsNullOrEmpty(text) ? text : text.Replace("\\n", Environment.NewLine, StringComparison.Ordinal);
    }

    private void ApplyDialogStyle(DialogStyle dialogStyle)
    {
        // The Default style keeps the classes defined in the markup. Only Warning adds the accent
        // classes below.
        if (dialogStyle != DialogStyle.Warning)
        {
            return;
        }

        RootBorder.Classes.Add("warning-dialog-accent");
        MessagePanel.Classes.Add("warning-dialog-message-panel");
        TitleText.Classes.Add("warning-dialog-title");
        MessageText.Classes.Add("warning-dialog-message");
    }

    private void SetMessageText(string message, bool useLinks, Func<Uri, Task>? openLinkAsync = null)
    {
        // Plain assignment is used here, so a link in the message appears as ordinary text.
        if (!useLinks)
        {
            MessageText.Text = message;
            return;
        }

        // The callback may be null when the caller gave none. In that case LinkTextBlockHelper
        // decides how links are opened.
        LinkTextBlockHelper.SetTextWithLinks(MessageText, message, openLinkAsync: openLinkAsync);
    }
}
