/*
 * Connects the main window to speech-recognition capture and to the session-initialization
 * indicator. The internal members forward to _recognizeService, _sessionController,
 * _chatMessageHandler and _answerProcessor, so outside callers can start and stop capture, read
 * its state and fetch recent chat history without holding those objects. A hotkey handler flips
 * the stored knowledge-base flag, persists it and rebuilds the action buttons. The indicator setup
 * subscribes to SessionInitialization.Changed and refreshes the spinner, success mark, session
 * button and welcome panel.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Audio;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Reads KnowledgeEnabled (false when absent), inverts it and saves the config before reloading
    /// the runtime config, so the reload sees the new value. The action buttons are then rebuilt so
    /// they reflect the new state. Example: no stored flag reads as false, so true is written and
    /// the "enabled" message is shown.
    /// </summary>
    private void ToggleKnowledgeBaseByHotkey()
    {
        var enabled = !AppState.Config.GetBool("KnowledgeEnabled", false);
        AppState.Config.SetBool("KnowledgeEnabled", enabled);
        AppState.Config.Save();
        AppState.ReloadRuntimeConfig(true);
        ReloadRuntimeSettings();
        var visualSettings = StartupVisualSettings.Load();
        // An empty or whitespace saved language falls back to "ru" when the buttons are rebuilt.
        var language = string.IsNullOrWhiteSpace(visualSettings.Language) ? "ru" : visualSettings.Language;
        ApplyActionButtons(visualSettings, language);
        // The status text is chosen from the new value, and nothing is shown if the message
        // handler does not exist yet.
        _chatMessageHandler?.ShowSystemMessage(enabled ? "База знаний включена" : "База знаний выключена", SystemMessageType.KnowledgeStatus);
    }

    internal void SetRecognitionCaptureFactory(IAudioPacketCaptureFactory factory)
    {
        // The factory goes straight to the recognition service, so it applies to the next capture
        // that service starts.
        _recognizeService.SetAudioCaptureFactory(factory);
    }

    internal Task StartRecognitionCaptureSessionAsync()
    {
        return _sessionController.StartAsyncRecognize();
    }

    internal Task StopRecognitionCaptureSessionAsync()
    {
        return _sessionController.StopAsync(true, null);
    }

    /// <summary>
    /// Comparing with true turns a null service into false, so this can be read before the service
    /// exists.
    /// </summary>
    internal bool IsRecognitionCaptureRunning =>
        _recognizeService?.IsRecognizing == true;

    internal bool IsRecognitionCaptureInitializing =>
        _chatMessageHandler.SessionInitialization.IsWaiting;

    internal bool IsRecognitionCaptureAnswerProcessing =>
        _answerProcessor?.IsProcessing == true;

    internal bool IsRecognitionCaptureTranslationConfirmed =>
        _recognizeService?.IsSynchronousTranslationConfirmed == true;

    internal bool HasRecognitionCaptureTranslationPreview =>
        _chatMessageHandler?.HasSpeechTranslationPreview == true;

    internal List<ChatHistoryMessage> GetRecognitionCaptureHistory(bool includeTranslation = false)
    {
        // Passes a fixed count of 20 to the handler, and translations are included only when
        // requested.
        return _chatMessageHandler.GetLastChatHistory(20, includeTranslation);
    }

    internal void ClearRecognitionCapturePreparation()
    {
        ResetChatAndMultiShotBuffer();
    }

    private void InitializeSessionInitializationIndicator()
    {
        var initialization = _chatMessageHandler.SessionInitialization;
        // The animator belongs to this window and is disposed when the window closes.
        var successAnimator = new SuccessIndicatorAnimator(SessionInitializationSuccess);
        Closed += (_, _) => successAnimator.Dispose();

        // Each Changed event recomputes every indicator from the current IsWaiting and IsReady
        // values rather than from the event itself, so repeated or out-of-order events leave a
        // consistent state.
        initialization.Changed += () => UiSafe.Do(
            this,
            () =>
            {
                // The spinner and the success mark are shown only in the Velbedex layout, even
                // though initialization events fire in every layout.
                SessionInitializationSpinner.IsVisible =
                    UsesVelbedexLayout && initialization.IsWaiting;
                // Every other case hides the mark, including non-Velbedex layouts, so a success
                // mark from an earlier state does not linger.
                if (UsesVelbedexLayout && initialization.IsReady)
                    successAnimator.Show();
                else
                    successAnimator.Hide();
                UpdateVelbedexSessionButton();
                UpdateVelbedexWelcome();
            });
    }

    private void UpdateVelbedexSessionButton()
    {
        // Skipped until the Velbedex session button content has been built, so early calls are
        // harmless.
        if (!UsesVelbedexLayout || _velbedexSessionButtonContent is null)
            return;

        UiSafe.Do(this, ApplyVelbedexSessionButtonState);
    }
}
