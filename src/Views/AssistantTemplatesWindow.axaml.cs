/*
 * Lists assistant templates fetched through a sync service, previews the selected one, and sends
 * create, edit and delete actions to the server. Opening the window runs RefreshAsync. Every
 * applied snapshot, whether from a refresh, the editor dialog or a delete, passes through
 * ApplySnapshot, which raises TemplatesSynchronized, rebuilds the list and restores a selection.
 * The flags _busy, _hasLoaded, _deleting and _closed are shared across methods; they stop actions
 * from overlapping, decide which buttons are enabled, and stop UI updates after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Card management for server-backed voice assistant templates.
/// </summary>
internal sealed partial class AssistantTemplatesWindow : ProtectedWindow
{
    private readonly AssistantTemplateSyncService _syncService;
    /// <summary>
    /// Stays false until the first snapshot is applied, so Create and Edit stay disabled and the
    /// empty-state panel stays hidden before any data arrives.
    /// </summary>
    private bool _hasLoaded;
    private bool _busy;
    /// <summary>
    /// True only while the server delete call runs; it disables Close and cancels user-initiated
    /// closing.
    /// </summary>
    private bool _deleting;
    /// <summary>
    /// Set once the window has closed, so async work that finishes late skips UI updates.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Raised after every complete server snapshot.
    /// </summary>
    internal event Action<AssistantTemplateSyncResult>? TemplatesSynchronized;

    private TemplateModel? SelectedTemplate =>
        (TemplateList.SelectedItem as ListEntry)?.Template;

    /// <summary>
    /// The selected id is captured before the list is rebuilt so the same template can be
    /// reselected. A failed load keeps the current list and shows the server's message translated,
    /// or a generic message. The finally block re-enables controls even after an exception.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_busy) return;
        var selectedId = SelectedTemplate?.Id;
        SetBusy(true);
        ShowStatus(Tr("templates_loading"));
        try
        {
            var result = await _syncService.SynchronizeAsync();
            if (result.LoadedFromServer) ApplySnapshot(result, selectedId);
            else ShowStatus(result.UserFacingErrorMessage is {} m ? TranslationManager.TranslateUiText(m) : Tr("templates_load_failed"), true);
        }
        catch (Exception ex) { ShowStatus(TemplateEditorWindow.FormatServerError(ex, "templates_load_failed"), true); }
        finally { SetBusy(false); }
    }

    private async Task EditAsync(TemplateModel? template)
    {
        // A null template means create. Unlike refresh and delete, this method does not set _busy
        // while the dialog is open.
        if (_busy || !_hasLoaded) return;
        try
        {
            var editor = new TemplateEditorWindow(template, _syncService);
            DialogScreenPlacement.FitToOwnerScreen(editor, this);
            // Cancelling, or closing without a server snapshot, leaves the list unchanged.
            if (await OwnedDialogHelper.ShowDialogAsync<bool?>(editor, this) != true || editor.ServerSnapshot is not { } snapshot) return;
            // A delete performed inside the editor takes priority over the created or saved
            // notice.
            var notice = editor.DeleteRequested ? Tr("templates_deleted") :
                template == null ? Tr("templates_created") : Tr("templates_saved");
            ApplySnapshot(snapshot, editor.ResultTemplate?.Id, notice);
        }
        catch (Exception ex) { ShowStatus(TemplateEditorWindow.FormatServerError(ex, "templates_editor_open_failed"), true); }
    }

    private async Task DeleteAsync()
    {
        // Requires a selected template that has a server Id; the id is captured before any await.
        if (_busy || SelectedTemplate is not { Id: { } id }) return;
        try
        {
            // _deleting is set only after confirmation, so closing is blocked only during the
            // server call itself.
            if (!await TemplateEditorWindow.ConfirmServerDeleteAsync(this, SelectedTemplate)) return;
            _deleting = true;
            SetBusy(true);
            ShowStatus(Tr("templates_deleting"));
            // No selectedId is passed, so the selection falls back to the snapshot's SelectedIndex
            // or the first entry.
            ApplySnapshot(await _syncService.DeleteTemplateAsync(id), notice: Tr("templates_deleted"));
        }
        catch (Exception ex)
        {
            ShowStatus(TemplateEditorWindow.FormatServerError(ex, "templates_delete_failed"), true);
        }
        finally { _deleting = false; SetBusy(false); }
    }

    private void ApplySnapshot(
        AssistantTemplateSyncResult snapshot,
        long? selectedId = null,
        string? notice = null)
    {
        // The event fires before the _closed check, so listeners still receive snapshots that
        // arrive after the window has closed.
        TemplatesSynchronized?.Invoke(snapshot);
        if (_closed) return;
        _hasLoaded = true;
        var entries = snapshot.Templates.Select(template => new ListEntry(
            template,
            TemplateEditorWindow.TemplateDisplayName(template),
            AnswerLength(template) + " · " + Tf("templates_character_count", template.Description?.Length ?? 0))).ToList();
        UiSafe.Do(this, () =>
        {
            CountText.Text = entries.Count.ToString(CultureInfo.CurrentCulture);
            TemplateList.ItemsSource = entries;
            // Selection priority is the matching id, then the snapshot index, then the first
            // entry. For example, if id 7 is gone and SelectedIndex is 5 but there are 3 entries,
            // ElementAtOrDefault returns null and the first entry is selected.
            TemplateList.SelectedItem = (selectedId is { } idValue ? entries.Find(entry => entry.Template.Id == idValue) : null)
                ?? entries.ElementAtOrDefault(snapshot.SelectedIndex)
                ?? entries.FirstOrDefault();
        });
        UpdatePreview();
        // A server error message takes precedence and is styled as an error; if both it and the
        // notice are null, the status line is hidden.
        ShowStatus(snapshot.UserFacingErrorMessage ?? notice, snapshot.UserFacingErrorMessage != null);
    }

    private void UpdatePreview()
    {
        var template = SelectedTemplate;
        UiSafe.Do(this, () =>
        {
            Preview.IsVisible = template != null;
            // Requiring _hasLoaded keeps the empty state from appearing before the first load
            // completes.
            EmptyState.IsVisible = _hasLoaded && template == null;
            EmptyTitle.Text = Tr("templates_empty_title");
            EmptyDescription.Text = Tr("templates_empty_description");
            if (template == null) return;
            var mode = TemplateEditorWindow.QuestionModeLabel(template.QuestionAnswerMode);
            var answerLen = AnswerLength(template);
            SelectedTitle.Text = TemplateEditorWindow.TemplateDisplayName(template);
            SelectedSummary.Text = $"{answerLen} · {mode} · {Tr("templates_source_language_label")} {DisplayValue(template.SourceLanguage)}";
            DescriptionText.Text = string.IsNullOrWhiteSpace(template.Description)
                ? Tr("templates_no_description") : template.Description;
            DescriptionCountText.Text = Tf("templates_character_count", template.Description?.Length ?? 0);
            ShotText.Text = template.ShotPrompt;
            ReviewText.Text = template.ReviewCodePrompt;
            ShotPreview.IsVisible = !string.IsNullOrEmpty(template.ShotPrompt);
            ReviewPreview.IsVisible = !string.IsNullOrEmpty(template.ReviewCodePrompt);
            // The shots expander appears when either prompt is non-empty and collapses on every
            // preview update.
            ShotsPreview.IsVisible = ShotPreview.IsVisible || ReviewPreview.IsVisible;
            ShotsPreview.IsExpanded = false;
            AudioLanguagesText.Text = DisplayValue(string.Join(", ", template.AudioLanguages ?? new List<string>()));
            QuestionTranslationText.Text = DisplayValue(template.TranslationLanguage);
            // When synchronous translation is on, the language code is mapped to a display name in
            // the current UI language; otherwise the raw value is shown.
            RecognizedLanguageText.Text = DisplayValue(template.SynchronousTranslationEnabled
                ? SonioxTranslationLanguages.GetDisplayName(template.RecognizedPhrasesTranslationLanguage, TranslationManager.GetCurrentLanguageTag())
                : template.RecognizedPhrasesTranslationLanguage);
            // Scrolls the preview back to the top for the newly shown template.
            PreviewScroll.Offset = default;
        });
        UpdateActions();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateActions();
    }

    /// <summary>
    /// Despite its name, selected only means not busy and loaded. Edit and Delete also need a
    /// selected template with an Id.
    /// </summary>
    private void UpdateActions()
    {
        if (_closed) return;
        var selected = !_busy && _hasLoaded;
        RefreshButton.IsEnabled = !_busy;
        CreateButton.IsEnabled = selected;
        TemplateList.IsEnabled = !_busy;
        EditButton.IsEnabled = selected && SelectedTemplate?.Id != null;
        DeleteButton.IsEnabled = EditButton.IsEnabled;
        CloseButton.IsEnabled = !_deleting;
        BusyIndicator.IsVisible = _busy;
    }
    /// <summary>
    /// Null or whitespace text hides the status line, and the error class is toggled to match
    /// isError.
    /// </summary>
    private void ShowStatus(string? message, bool isError = false)
    {
        if (_closed) return;
        UiSafe.Do(StatusText, () =>
        {
            StatusText.Text = message;
            StatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
            StatusText.Classes.Set("status-error", isError);
        });
    }

    private static string DisplayValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Tr("templates_not_set") : value;

    /// <summary>
    /// Only LONG maps to the standard label; every other answer type shows the short label.
    /// </summary>
    private static string AnswerLength(TemplateModel template) =>
        Tr(template.AnswerType == TemplateAnswerType.LONG ? "templates_answer_standard" : "templates_answer_short");

    private static string Tr(string key) => TranslationManager.GetUiTranslation(key);
    private static string Tf(string key, params object[] args) => TranslationManager.FormatUi(key, args);

    private void ApplyLocalization()
    {
        Title = Tr("nav_templates");
        AutomationProperties.SetName(CloseButton, Tr("close"));
    }

    private void HeaderBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The drag is skipped over the close button so a click there still closes instead of
        // moving the window.
        if (!CloseButton.IsPointerOver && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is marked handled and requests a close, which Window_Closing may still cancel
        // during a delete.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    private async void Window_Opened(object? sender, EventArgs e) => await RefreshAsync();

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Only user-initiated closing is cancelled; other close reasons proceed even mid-delete.
        if (_deleting && e.CloseReason == WindowCloseReason.WindowClosing) e.Cancel = true;
    }

    private void Window_Closed(object? sender, EventArgs e) => _closed = true;

    private void TemplateList_SelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdatePreview();

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e) => await RefreshAsync();

    private async void CreateButton_Click(object? sender, RoutedEventArgs e) => await EditAsync(null);

    private async void EditButton_Click(object? sender, RoutedEventArgs e) => await EditAsync(SelectedTemplate);

    private async void DeleteButton_Click(object? sender, RoutedEventArgs e) => await DeleteAsync();

    /// <summary>
    /// Title and Subtitle are computed once in ApplySnapshot for the list to bind to.
    /// </summary>
    private sealed record ListEntry(TemplateModel Template, string Title, string Subtitle);
}
