/*
 * Caches the AI model catalog per user and language in process memory. A load fetches the answer
 * models and turns them into a snapshot. Only non-empty results are kept, so empty or failed loads
 * are retried on the next call. Concurrent callers for one key share a single in-flight task
 * tracked in LoadTasks. StartWarmup runs a load in the background. TryGetCached and
 * GetCachedMaxTemplateSize only read, and never start a load.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services;

internal static class AiModelsCache
{
    private static readonly object SyncRoot = new();
    private static readonly AiModelsApiService ApiService = new();
    /// <summary>
    /// Holds only successful, non-empty snapshots, and nothing removes them once stored.
    /// </summary>
    private static readonly Dictionary<CacheKey, AiModelsSnapshot> Snapshots = new();
    /// <summary>
    /// Holds loads still in progress. LoadAsync removes its entry in its finally block whether it
    /// succeeds, fails or is cancelled.
    /// </summary>
    private static readonly Dictionary<CacheKey, Task<AiModelsSnapshot>> LoadTasks = new();

    public static void StartWarmup(string userId, string language)
    {
        SafeTask.Run(async () =>
        {
            LogHelper.Log("[Startup] Loading AI models in background");
            var snapshot = await EnsureLoadedAsync(userId, language).ConfigureAwait(false);
            LogHelper.Log(
                $"[Startup] AI models loaded in background. " +
                $"answerModels={snapshot.AnswerModels.Count}, " +
                $"shotModels={snapshot.ShotModels.Count}");
        }, "Startup AI models");
    }

    /// <summary>
    /// On a miss the out value is Empty rather than null, so callers can read its lists either way.
    /// </summary>
    public static bool TryGetCached(string userId, string language, out AiModelsSnapshot snapshot)
    {
        var key = CreateKey(userId, language);
        lock (SyncRoot)
        {
            if (Snapshots.TryGetValue(key, out snapshot))
            {
                return true;
            }
        }

        snapshot = AiModelsSnapshot.Empty;
        return false;
    }

    public static Task<AiModelsSnapshot> EnsureLoadedAsync(string userId, string language)
    {
        var key = CreateKey(userId, language);
        // The check and the insert happen under one lock, so two callers cannot both start a load
        // for the same key. Monitor locks are reentrant, so a synchronous finally in LoadAsync can
        // take SyncRoot here.
        lock (SyncRoot)
        {
            if (Snapshots.TryGetValue(key, out var cached))
            {
                return Task.FromResult(cached);
            }

            if (LoadTasks.TryGetValue(key, out var loadTask))
            {
                return loadTask;
            }

            // LoadAsync may finish synchronously and run its finally block first. Assigning
            // afterwards would then leave a completed task in LoadTasks, so only a task that is
            // still running is stored.
            loadTask = LoadAsync(key);
            if (!loadTask.IsCompleted)
            {
                LoadTasks[key] = loadTask;
            }

            return loadTask;
        }
    }

    /// <summary>
    /// Falls back to defaultValue when there is no model name, nothing is cached, the model is not
    /// listed, or its size is not positive. For example, a cached MaxTemplateSize of 0 returns
    /// defaultValue.
    /// </summary>
    public static int GetCachedMaxTemplateSize(string? modelName, string? userId, string? language, int defaultValue)
    {
        if (string.IsNullOrWhiteSpace(modelName) ||
            !TryGetCached(userId, language, out var snapshot))
        {
            return defaultValue;
        }

        var model = snapshot.AnswerModels.FirstOrDefault(item =>
            string.Equals(item.AiModel, modelName, StringComparison.OrdinalIgnoreCase));
        return model?.MaxTemplateSize is > 0
            ? model.MaxTemplateSize
            : defaultValue;
    }

    private static async Task<AiModelsSnapshot> LoadAsync(CacheKey key)
    {
        try
        {
            var catalog = await ApiService
                .GetAnswerModelsAsync(key.UserId, key.Language)
                .ConfigureAwait(false);
            // The API service returns an empty list for any failure, so an empty catalog is not
            // stored and the next call retries.
            if (catalog.Count == 0)
            {
                return AiModelsSnapshot.Empty;
            }

            var snapshot = AiModelsSnapshot.FromCatalog(catalog);

            lock (SyncRoot)
            {
                Snapshots[key] = snapshot;
            }

            return snapshot;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogHelper.Log($"[AI Models] Failed to load AI models: {ex.Message}", ex);
            return AiModelsSnapshot.Empty;
        }
        finally
        {
            lock (SyncRoot)
            {
                LoadTasks.Remove(key);
            }
        }
    }

    /// <summary>
    /// Null user ids become empty, and a blank language becomes "ru". For example, (" u1 ", null)
    /// maps to ("u1", "ru").
    /// </summary>
    private static CacheKey CreateKey(string? userId, string? language)
    {
        return new CacheKey(
            (userId ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(language) ? "ru" : language.Trim());
    }

    /// <summary>
    /// A record struct gives value equality, so keys built from equal strings find the same
    /// dictionary entry.
    /// </summary>
    private readonly record struct CacheKey(string UserId, string Language);
}
