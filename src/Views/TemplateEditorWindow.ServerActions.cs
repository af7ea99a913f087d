/*
 * Runs the server-backed actions of the template editor: saving and deleting a template through
 * the server service, generating a description from a chosen CV file, and turning failures into
 * localized messages. Each async action raises a busy flag before its request and clears it in a
 * finally block, so controls are restored even when the request throws. The _serverClosed flag is
 * checked before touching the UI or closing, because a request may finish after the window is
 * gone. It also fills the translation-language suggestion box, which always keeps an extra "other"
 * entry.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views
{
    internal partial class TemplateEditorWindow : ProtectedWindow
    {
        private static readonly int[] CvTextSizePercentOptions = { 25, 50, 75 };

        private void SetTitle()
        {
            Title = _isEdit ? Tr("template_edit_title") : Tr("template_add_title");
            TitleTextBlock.Text = Title;
        }

        private void OnCancelClick(object sender, RoutedEventArgs eventArgs)
        {
            // Closing with false separates a cancel from the true result used after a successful
            // save or delete.
            Close(false);
        }

        private async Task SaveServerTemplateAsync(TemplateModel draft)
        {
            // UpdateServerPromptCounters also acts as validation here: when it returns false, the
            // save stops before any busy state or request.
            if (!UpdateServerPromptCounters())
            { return; }

            SetServerBusy(true, "templates_saving");
            try
            {
                var result = await _serverService.SaveTemplateAsync(draft);
                // The result is stored even if the window has already closed; only the Close call
                // is skipped.
                ResultTemplate = result.Template;
                ServerSnapshot = result.Snapshot;
                if (!_serverClosed) { Close(true); }
            }
            catch (Exception exception)
            {
                ShowServerError(exception, "templates_save_failed");
            }
            finally
            {
                SetServerBusy(false);
            }
        }

        private async Task DeleteServerTemplateAsync(TemplateModel template)
        {
            // The pattern both extracts the id and rejects templates without one; a running save
            // or CV generation also blocks deletion.
            if (template.Id is not { } id || _serverBusy || _generatingServerCv)
            { return; }

            try
            {
                // Confirmation comes before the busy state, so declining changes nothing; the
                // finally still calls SetServerBusy(false), which only resets the flag and the
                // default label.
                if (!await ConfirmServerDeleteAsync(this, template))
                { return; }

                SetServerBusy(true, "templates_deleting");
                ServerSnapshot = await _serverService.DeleteTemplateAsync(id);
                // DeleteRequested is set before Close so it is already true when the window
                // reports its result.
                DeleteRequested = true;
                if (!_serverClosed) { Close(true); }
            }
            catch (Exception exception)
            {
                ShowServerError(exception, "templates_delete_failed");
            }
            finally
            {
                SetServerBusy(false);
            }
        }

        private async Task GenerateServerCvDescriptionAsync(IStorageFile file)
        {
            // The lifetime token is captured once so the upload can be cancelled along with the
            // window.
            var token = _serverLifetime.Token;
            SetServerCvBusy(true);
            try
            {
                await using var stream = await file.OpenReadAsync();
                var description = await new AssistantTemplateApiService().GenerateDescriptionFromCvAsync(
                    file.Name,
                    stream,
                    TranslationManager.GetCurrentLanguageTag(),
                    token);
                // A blank or whitespace-only reply counts as a failure, and the existing
                // description is left as it is.
                if (string.IsNullOrWhiteSpace(description))
                {
                    ShowError(Tr("template_cv_generation_failed"));
                    return;
                }

                if (!_serverClosed)
                { UiSafe.Do(DescriptionTextBox, () => DescriptionTextBox.Text = description); }
            }
            catch (Exception exception)
            {
                ShowServerError(exception, "template_cv_generation_failed");
            }
            finally
            {
                SetServerCvBusy(false);
            }
        }

        private void SetServerBusy(bool busy, string actionKey = null)
        {
            // The flag is updated even after close so the guards in DeleteServerTemplateAsync stay
            // correct; only the UI updates are skipped.
            _serverBusy = busy;
            if (_serverClosed)
            { return; }

            UiSafe.Do(this, () =>
            {
                EditorScroll.IsEnabled = !busy;
                CancelButton.IsEnabled = !busy;
                CloseButton.IsEnabled = !busy;
                DeleteButton.IsEnabled = !busy;
                // With no key the label returns to "template_save"; SetServerBusy(true,
                // "templates_saving") shows the saving text instead.
                SaveButton.Content = Tr(actionKey ?? "template_save");
                UpdateServerPromptCounters();
            });
        }

        private void SetServerCvBusy(bool busy)
        {
            _generatingServerCv = busy;
            if (_serverClosed)
            { return; }

            SetCvGenerationState(busy);
            // Besides SetCvGenerationState, the description is made read-only and delete is
            // disabled while generation runs.
            DescriptionTextBox.IsReadOnly = busy;
            DeleteButton.IsEnabled = !busy;
            UpdateServerPromptCounters();
        }

        private void ShowServerError(Exception exception, string fallbackKey)
        {
            if (!_serverClosed)
            { ShowError(FormatServerError(exception, fallbackKey)); }
        }

        internal static string FormatServerError(Exception exception, string fallbackKey)
        {
            // Every failure is logged with its fallback key before it is mapped to a message.
            LogHelper.Log($"[AssistantTemplates] {fallbackKey}: {exception.Message}", exception);
            // Cases are tried in order. An expired session gets a fixed message,
            // InvalidDataException shows its raw text, and a 400 passes the server message through
            // T. A 413 during CV generation ("template_cv_generation_failed") gives
            // "templates_cv_file_too_large", while a 413 from save or delete gives
            // "error_request_too_large". Anything else falls back to the given key.
            return exception switch
            {
                SessionExpiredException => Tr("templates_session_expired"),
                InvalidDataException => exception.Message,
                HttpRequestException { StatusCode: System.Net.HttpStatusCode.BadRequest } => T(exception.Message),
                HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } => Tr("templates_not_found"),
                HttpRequestException { StatusCode: System.Net.HttpStatusCode.RequestEntityTooLarge }
                    => Tr(fallbackKey == "template_cv_generation_failed" ? "templates_cv_file_too_large" : "error_request_too_large"),
                _ => Tr(fallbackKey)
            };
        }

        internal static async Task<bool> ConfirmServerDeleteAsync(Window owner, TemplateModel template)
        {
            var confirmed = await OwnedDialogHelper.ShowDialogAsync<bool?>(
                MessageDialogWindow.CreateDestructiveConfirmation(
                    Tf("templates_delete_title", TemplateDisplayName(template)),
                    Tr("templates_delete_from_account"),
                    Tr("templates_delete")),
                owner);
            // A dialog closed without a choice yields null, which counts as not confirmed.
            return confirmed == true;
        }

        internal static string TemplateDisplayName(TemplateModel template)
        {
            // A blank name shows the untitled label; "  Sales " is shown as "Sales".
            return string.IsNullOrWhiteSpace(template.Name) ? Tr("templates_untitled") : template.Name.Trim();
        }

        private void ConfigureSonioxLanguageSuggestions()
        {
            // The "other" entry is appended after all named options, so it is always last.
            SonioxTranslationLanguageBox.ItemsSource = _sonioxLanguageOptions.Select(option => option.Name)
                .Append(_otherLanguageOption)
                .ToArray();
            // The "other" entry passes every filter, and a null search becomes empty, which
            // matches every name.
            SonioxTranslationLanguageBox.ItemFilter = (search, item) => item is string value
                && (value == _otherLanguageOption
                    || value.StartsWith(search?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private void OnSynchronousTranslationChanged(object sender, RoutedEventArgs eventArgs)
        {
            UpdateRecognizedTranslationMode();
        }

        private void OnSonioxTranslationLanguageGotFocus(object sender, FocusChangedEventArgs eventArgs)
        {
            ReopenSonioxLanguageSuggestions();
        }

        private void SelectOtherTranslationLanguage()
        {
            var typedLanguage = SonioxTranslationLanguageBox.SearchText?.Trim();
            // The flag stays raised during these edits and is cleared in finally even if one of
            // them throws.
            _updatingTranslationFields = true;
            try
            {
                SynchronousTranslationCheckBox.IsChecked = false;
                // Typed text is copied only when it is a custom language: not blank, not the
                // "other" label and not the name of a known option. Typing "Welsh" when it isn't
                // listed fills the recognized-language box.
                if (!string.IsNullOrWhiteSpace(typedLanguage)
                    && typedLanguage != _otherLanguageOption
                    && FindSonioxOptionByName(typedLanguage) is null)
                {
                    RecognizedTranslationLanguageTextBox.Text = typedLanguage;
                }
                SetRecognizedTranslationFieldVisibility();
                OtherTranslationLanguageNotice.IsVisible = true;
                RecognizedTranslationLanguageTextBox.Focus();
            }
            finally
            {
                _updatingTranslationFields = false;
            }
        }

    }
}
