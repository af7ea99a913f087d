/*
 * Keeps the locally cached list of assistant templates in step with the server and returns that
 * list together with the selected index. Every public call runs behind one process-wide gate, so a
 * sync, a save and a delete never overlap. Each call first talks to the server API, then reloads
 * the config, and then hands the server's list to CacheServerTemplates. That method works out the
 * selected index, writes the list and index, saves, and publishes the config to AppState.Config.
 * The first successful sync imports the cached templates, copies the legacy shot and review-code
 * prompts into them, and only then sets both migration flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using JetBrains.Annotations;

namespace Melvalin.Avalonia.Services;

internal sealed class AssistantTemplateSyncService
{
    internal const string MigrationCompletedConfigKey = "AssistantTemplatesMigratedToServer";
    internal const string ShotPromptsMigrationCompletedConfigKey = "AssistantTemplateShotPromptsMigratedToServer";
    internal const string LastSyncUtcConfigKey = "AssistantTemplatesLastSyncUtc";

    /// <summary>
    /// Static, so every instance of the service shares this gate, and it lets one operation in at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1, 1);

    private readonly IAssistantTemplateApiService _apiService;

    public AssistantTemplateSyncService()
        : this(new AssistantTemplateApiService())
    {
    }

    /// <summary>
    /// Lets a different API implementation be passed in; the parameterless constructor uses
    /// AssistantTemplateApiService.
    /// </summary>
    internal AssistantTemplateSyncService(IAssistantTemplateApiService apiService)
    {
        _apiService = apiService;
    }

    [NotNull]
    [ItemNotNull]
    public Task<AssistantTemplateSyncResult> SynchronizeAsync()
        => RunSerializedAsync(SynchronizeCoreAsync);

    [NotNull]
    [ItemNotNull]
    public Task<AssistantTemplateSaveResult> SaveTemplateAsync(TemplateModel template)
        => RunSerializedAsync(async () =>
        {
            // A template with an Id is updated; one without an Id is created.
            var savedTemplate = template.Id.HasValue
                ? await _apiService.UpdateTemplateAsync(template).ConfigureAwait(false)
                : await _apiService.CreateTemplateAsync(template).ConfigureAwait(false);
            // The cache is keyed by Id, so a server reply without one throws. The exception leaves
            // the cache untouched and propagates to the caller.
            var savedId = savedTemplate.Id
                          ?? throw new InvalidOperationException("Серверный промпт не содержит идентификатор.");

            var config = JsonConfigStore.Load();
            var cachedTemplates = config.GetList<TemplateModel>("Templates");
            // Matches either the Id the server returned or the Id the caller sent, so an existing
            // entry is replaced in place. A new template with no match is appended.
            var cachedIndex = cachedTemplates.FindIndex(
                item => item.Id == savedId || (template.Id.HasValue && item.Id == template.Id));
            if (cachedIndex >= 0)
                cachedTemplates[cachedIndex] = savedTemplate;
            else
                cachedTemplates.Add(savedTemplate);

            return new AssistantTemplateSaveResult(
                savedTemplate,
                CacheServerTemplates(config, cachedTemplates));
        });

    [NotNull]
    [ItemNotNull]
    public Task<AssistantTemplateSyncResult> DeleteTemplateAsync(long id)
        => RunSerializedAsync(async () =>
        {
            // The server delete runs first; if it throws, the cache is left as it was.
            await _apiService.DeleteTemplateAsync(id).ConfigureAwait(false);

            var config = JsonConfigStore.Load();
            var cachedTemplates = config.GetList<TemplateModel>("Templates");
            // Removes every cached entry with this Id, not just the first.
            cachedTemplates.RemoveAll(template => template.Id == id);
            return CacheServerTemplates(config, cachedTemplates);
        });

    /// <summary>
    /// Wraps each operation in the shared gate. The finally block releases the gate even when the
    /// action throws, so one failure cannot block later calls. The exception still reaches the
    /// caller.
    /// </summary>
    private static async Task<TResult> RunSerializedAsync<TResult>([NotNull] Func<Task<TResult>> action)
    {
        await SyncGate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            SyncGate.Release();
        }
    }

    private async Task<AssistantTemplateSyncResult> SynchronizeCoreAsync()
    {
        var config = JsonConfigStore.Load();
        var cachedTemplates = config.GetList<TemplateModel>("Templates");
        var migrationWasCompleted = config.GetBool(MigrationCompletedConfigKey, false);
        var shotPromptsMigrationWasCompleted = config.GetBool(ShotPromptsMigrationCompletedConfigKey, false);

        try
        {
            // Before migration, the cached templates are sent for import and the server's
            // resulting list is used. After migration, the server list is simply fetched.
            IReadOnlyList<TemplateModel> serverTemplates = migrationWasCompleted
                ? await _apiService.GetTemplatesAsync().ConfigureAwait(false)
                : await _apiService.ImportLegacyTemplatesAsync(cachedTemplates).ConfigureAwait(false);

            if (!shotPromptsMigrationWasCompleted)
                serverTemplates = await MigrateLegacyShotPromptsAsync(config, serverTemplates)
                    .ConfigureAwait(false);

            // Reloads after the server calls so the flags and cache are written onto the stored
            // state as it is now, not onto the copy read before the awaits.
            config = JsonConfigStore.Load();
            config.SetBool(MigrationCompletedConfigKey, true);
            config.SetBool(ShotPromptsMigrationCompletedConfigKey, true);
            var result = CacheServerTemplates(config, serverTemplates);
            LogHelper.Log(
                "[AssistantTemplates] Templates synchronized with server. " +
                $"count={serverTemplates.Count}, selectedIndex={result.SelectedIndex}, " +
                $"server={ServerUriManager.RestServerUri}");
            return result;
        }
        catch (Exception ex)
        {
            // Any failure in the server calls or the migration lands here. The stored list and
            // index are returned unchanged with LoadedFromServer false, and the migration flags
            // stay unset so the next sync retries.
            config = JsonConfigStore.Load();
            var cachedUiTemplates = config.GetList<TemplateModel>("Templates");
            var cachedSelectedIndex = config.GetInt("SelectedAssistantTemplateIndex", -1);
            LogHelper.Log(
                "[AssistantTemplates] Server synchronization failed; cached templates will be used. " +
                $"count={cachedUiTemplates.Count}, server={ServerUriManager.RestServerUri}, error={ex.Message}",
                ex);
            AppState.Config = config;
            return new AssistantTemplateSyncResult(
                cachedUiTemplates,
                cachedSelectedIndex,
                false,
                GetUserFacingErrorMessage(ex));
        }
    }

    /// <summary>
    /// Reads the old cached list and index before overwriting them, because ResolveSelectedIndex
    /// needs the previous selection to find it in the new list. A failed save does not throw: the
    /// result still reports LoadedFromServer true, but carries the translated cache error message.
    /// </summary>
    private static AssistantTemplateSyncResult CacheServerTemplates(
        [NotNull] JsonConfigStore config,
        [NotNull] IReadOnlyList<TemplateModel> serverTemplates)
    {
        var cachedTemplates = config.GetList<TemplateModel>("Templates");
        var cachedSelectedIndex = config.GetInt("SelectedAssistantTemplateIndex", -1);
        var selectedIndex = ResolveSelectedIndex(cachedTemplates, cachedSelectedIndex, serverTemplates);

        config.SetList("Templates", serverTemplates);
        config.SetInt("SelectedAssistantTemplateIndex", selectedIndex);
        config.SetString(LastSyncUtcConfigKey, DateTime.UtcNow.ToString("O"));
        string? userFacingErrorMessage = null;
        try
        {
            config.Save();
        }
        catch (Exception exception)
        {
            LogHelper.Log("[AssistantTemplates] Could not save local cache: " + exception.Message, exception);
            userFacingErrorMessage = TranslationManager.GetUiTranslation("templates_cache_error");
        }

        AppState.Config = config;
        return new AssistantTemplateSyncResult(serverTemplates, selectedIndex, true, userFacingErrorMessage);
    }

    /// <summary>
    /// Only a SessionExpiredException yields a message for the user; any other exception gives
    /// null.
    /// </summary>
    [CanBeNull]
    internal static string? GetUserFacingErrorMessage([NotNull] Exception exception)
        => exception is SessionExpiredException ? exception.Message : null;

    /// <summary>
    /// If neither legacy prompt is set, the list is returned as is and no server calls are made.
    /// Otherwise each template that gains a prompt is updated on the server in turn and replaced by
    /// the server's reply; the rest are kept as they are.
    /// </summary>
    private async Task<IReadOnlyList<TemplateModel>> MigrateLegacyShotPromptsAsync(
        [NotNull] JsonConfigStore config,
        [NotNull] IReadOnlyList<TemplateModel> serverTemplates)
    {
        var shotPrompt = GetSelectedLegacyPrompt(
            config.GetList<ShotTemplateModel>("ShotTemplates"),
            config.GetInt("SelectedShotTemplateIndex", -1),
            static template => template.Description);
        var reviewCodePrompt = GetSelectedLegacyPrompt(
            config.GetList<ReviewCodeTemplateModel>("ReviewCodeTemplateModels"),
            config.GetInt("SelectedReviewCodeTemplateIndex", -1),
            static template => template.Description);
        if (string.IsNullOrWhiteSpace(shotPrompt) && string.IsNullOrWhiteSpace(reviewCodePrompt))
            return serverTemplates;

        var migratedTemplates = new List<TemplateModel>(serverTemplates.Count);
        foreach (var serverTemplate in serverTemplates)
            migratedTemplates.Add(ApplyLegacyShotPrompts(serverTemplate, shotPrompt, reviewCodePrompt)
                ? await _apiService.UpdateTemplateAsync(serverTemplate).ConfigureAwait(false)
                : serverTemplate);

        LogHelper.Log(
            "[AssistantTemplates] Legacy shot prompts migrated to server. " +
            $"templates={migratedTemplates.Count}, shotPromptLength={shotPrompt.Length}, " +
            $"reviewCodePromptLength={reviewCodePrompt.Length}");
        return migratedTemplates;
    }

    /// <summary>
    /// Fills only fields that are blank and never overwrites existing text. Example: ShotPrompt ""
    /// and ReviewCodePrompt "Y", with legacy values "X" and "Z", gives ShotPrompt "X", keeps "Y",
    /// and returns true.
    /// </summary>
    internal static bool ApplyLegacyShotPrompts(
        [NotNull] TemplateModel template,
        [CanBeNull] string? shotPrompt,
        [CanBeNull] string? reviewCodePrompt)
    {
        var changed = false;
        if (string.IsNullOrWhiteSpace(template.ShotPrompt) && !string.IsNullOrWhiteSpace(shotPrompt))
        {
            template.ShotPrompt = shotPrompt;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(template.ReviewCodePrompt) && !string.IsNullOrWhiteSpace(reviewCodePrompt))
        {
            template.ReviewCodePrompt = reviewCodePrompt;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// An index outside the list, including the default -1, or a null description gives an empty
    /// string. The result is therefore never null, which the Length reads in the migration log rely
    /// on.
    /// </summary>
    [NotNull]
    private static string GetSelectedLegacyPrompt<TPrompt>(
        [NotNull] IReadOnlyList<TPrompt> prompts,
        int selectedIndex,
        [NotNull] Func<TPrompt, string?> descriptionSelector)
    {
        return selectedIndex < 0 || selectedIndex >= prompts.Count
            ? string.Empty
            : descriptionSelector(prompts[selectedIndex]) ?? string.Empty;
    }

    /// <summary>
    /// Finds the old selection in the new list by Id first, then by content, and finally clamps the
    /// old index. Example: cached [A(5), B(7)] with index 1 and server [B(7), A(5)] gives 0. An old
    /// index of 3 against two server templates with no match clamps to 1. An empty server list
    /// gives -1; an invalid cached index gives 0.
    /// </summary>
    internal static int ResolveSelectedIndex(
        [NotNull] IReadOnlyList<TemplateModel> cachedTemplates,
        int cachedSelectedIndex,
        [NotNull] IReadOnlyList<TemplateModel> serverTemplates)
    {
        if (serverTemplates.Count == 0)
            return -1;

        if (cachedSelectedIndex >= 0 && cachedSelectedIndex < cachedTemplates.Count)
        {
            var selectedTemplate = cachedTemplates[cachedSelectedIndex];
            if (selectedTemplate.Id is long selectedId)
            {
                for (var i = 0; i < serverTemplates.Count; i++)
                {
                    if (serverTemplates[i].Id == selectedId)
                        return i;
                }
            }

            for (var i = 0; i < serverTemplates.Count; i++)
            {
                if (HaveSameContent(selectedTemplate, serverTemplates[i]))
                    return i;
            }

            return Math.Clamp(cachedSelectedIndex, 0, serverTemplates.Count - 1);
        }

        return 0;
    }

    /// <summary>
    /// Ids, ShotPrompt and ReviewCodePrompt are not compared. Audio languages must match in order,
    /// ignoring case, and null counts as an empty list.
    /// </summary>
    private static bool HaveSameContent([NotNull] TemplateModel left, [NotNull] TemplateModel right)
        => string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
           string.Equals(left.Description, right.Description, StringComparison.Ordinal) &&
           string.Equals(left.SourceLanguage, right.SourceLanguage, StringComparison.Ordinal) &&
           string.Equals(left.TranslationLanguage, right.TranslationLanguage, StringComparison.Ordinal) &&
           string.Equals(
               left.RecognizedPhrasesTranslationLanguage,
               right.RecognizedPhrasesTranslationLanguage,
               StringComparison.Ordinal) &&
           left.SynchronousTranslationEnabled == right.SynchronousTranslationEnabled &&
           left.TranslateAnswerToSourceLanguage == right.TranslateAnswerToSourceLanguage &&
           left.RecognizedTranslationMode == right.RecognizedTranslationMode &&
           left.AnswerType == right.AnswerType &&
           left.QuestionAnswerMode == right.QuestionAnswerMode &&
           (left.AudioLanguages ?? []).SequenceEqual(
               right.AudioLanguages ?? [],
               StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// UserFacingErrorMessage can be set even when LoadedFromServer is true, when the local save
/// failed.
/// </summary>
internal sealed record AssistantTemplateSyncResult(
    [NotNull] [ItemNotNull] IReadOnlyList<TemplateModel> Templates,
    int SelectedIndex,
    bool LoadedFromServer,
    [CanBeNull] string? UserFacingErrorMessage);

internal sealed record AssistantTemplateSaveResult(
    [NotNull] TemplateModel Template,
    [NotNull] AssistantTemplateSyncResult Snapshot);
