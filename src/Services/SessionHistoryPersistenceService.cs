/*
 * Builds session-history records from entries taken from a source delegate and hands them to a
 * writer delegate. Each save runs under a one-slot semaphore, and the writes themselves run on a
 * thread-pool task. A session whose write fails with an I/O or access error stays in a pending
 * list and is tried again on every later save. Questions asked outside a running session are
 * remembered by SaveSessionAnswerAsync. SaveQuestionContextAsync later consumes one of them and,
 * if the answer and the config allow it, triggers a standalone save.
 */
using System.Collections.Generic;
using System.IO;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Stores and publishes local session history without blocking the Avalonia UI thread.
    /// </summary>
    internal sealed class SessionHistoryPersistenceService : ISessionHistoryPersistenceService, IDisposable
    {
        /// <summary>
        /// Called once per save while the semaphore is held; whatever it returns becomes the new
        /// session's entries.
        /// </summary>
        private readonly Func<IReadOnlyList<SessionHistoryEntry>> _takeEntries;
        private readonly Action<DateOnly, Guid, SessionHistorySession> _writeSession;
        /// <summary>
        /// Sessions not yet written successfully. They are only read or changed while _syncLock is
        /// held, because the write task is awaited inside the lock.
        /// </summary>
        private readonly List<PendingSession> _pendingSessions = new();
        /// <summary>
        /// A semaphore rather than a lock statement, because the save awaits while holding it.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);
        /// <summary>
        /// Questions asked while no session was running whose answers have not ended yet.
        /// </summary>
        private readonly List<string> _standaloneQuestions = new();

        public SessionHistoryPersistenceService(AvaloniaChatMessageHandler chatMessageHandler)
            : this(
                chatMessageHandler.TakeHistoryEntries,
                (date, id, session) => LocalSessionHistoryStore.Save(date, id, session))
        {
        }

        /// <summary>
        /// Takes both delegates directly, so the source and the writer can be replaced.
        /// </summary>
        internal SessionHistoryPersistenceService(
            Func<IReadOnlyList<SessionHistoryEntry>> takeEntries,
            Action<DateOnly, Guid, SessionHistorySession> writeSession)
        {
            _takeEntries = takeEntries;
            _writeSession = writeSession;
        }

        public async Task<DateOnly?> SaveAsync(
            SessionHistorySaveScope scope,
            CancellationToken cancellationToken = default)
        {
            // The scope, name and start time are read before waiting on the lock, so they reflect
            // the moment the save was requested.
            var activeSession = scope == SessionHistorySaveScope.ActiveSession;
            var sessionName = activeSession
                ? AppState.SessionHistoryName
                : SessionNameService.CurrentName;
            var sessionStartedAt = AppState.SessionStartedAt;

            await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            PendingSession? currentSession;
            try
            {
                var entries = _takeEntries();
                currentSession = null;
                if (entries.Count > 0)
                {
                    var now = DateTime.Now;
                    // An active session is dated by its start time. A standalone interaction uses
                    // the first entry's CreatedAt, or now when that is null. This value also gives
                    // the DateOnly the session is filed under.
                    var savedAt = activeSession
                        ? sessionStartedAt
                        : entries[0].CreatedAt ?? now;
                    var session = new SessionHistorySession(
                        LocalSessionHistoryStore.FormatTimestamp(savedAt),
                        LocalSessionHistoryStore.FormatTimestamp(now),
                        entries,
                        string.IsNullOrWhiteSpace(sessionName) ? null : sessionName.Trim());
                    // Each session gets a new Guid, so two saves on the same date never share an
                    // identity.
                    currentSession = new PendingSession(DateOnly.FromDateTime(savedAt), Guid.NewGuid(), session);
                    _pendingSessions.Add(currentSession);
                }

                // The writes run while the lock is still held, so no second save can interleave.
                // With no new entries, only older pending sessions are retried and the result is
                // null.
                return await Task.Run(() => WritePendingSessions(currentSession), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        private DateOnly? WritePendingSessions(PendingSession? currentSession)
        {
            DateOnly? savedDate = null;
            // Iterates over a snapshot, because successful writes remove items from the list
            // inside the loop.
            foreach (var pendingSession in _pendingSessions.ToArray())
            {
                try
                {
                    _writeSession(pendingSession.Date, pendingSession.Id, pendingSession.Session);
                    _pendingSessions.Remove(pendingSession);
                    if (ReferenceEquals(currentSession, pendingSession))
                    {
                        savedDate = pendingSession.Date;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LogHelper.Log("Local session history save failed: " + ex.Message, ex);
                }
            }

            // Non-null only when the session created by this call was written during this call.
            return savedDate;
        }

        /// <summary>
        /// Answers asked outside a running session are saved on their own once they end; answers
        /// inside a session are saved with the whole session when it stops.
        /// </summary>
        public Task SaveSessionAnswerAsync(SessionHistoryAnswerSave answer)
        {
            // Answers given while a session runs or is being finalized are not recorded, since the
            // whole session is saved later.
            if (!AppState.SessionInProgress && !AppState.SessionHistoryFinalizing)
            {
                lock (_standaloneQuestions)
                    _standaloneQuestions.Add(answer.Question);
            }
            return Task.CompletedTask;
        }

        public async Task SaveQuestionContextAsync(List<ChatHistoryMessage> chatHistory, string question, string answer)
        {
            bool standalone;
            // Remove drops one occurrence, so a question asked twice is consumed once per answer.
            // It returns false for questions never recorded here.
            lock (_standaloneQuestions)
                standalone = _standaloneQuestions.Remove(question);
            var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
            // The session state is checked again here, because a session may have started since
            // the question was recorded.
            if (!standalone || string.IsNullOrWhiteSpace(answer) || !config.SaveSessionHistory
                || AppState.SessionInProgress || AppState.SessionHistoryFinalizing)
                return;
            await SaveAsync(SessionHistorySaveScope.StandaloneInteraction).ConfigureAwait(false);
        }

        public void Dispose()
        {
            _syncLock.Dispose();
        }

        private sealed record PendingSession(DateOnly Date, Guid Id, SessionHistorySession Session);
    }
}
