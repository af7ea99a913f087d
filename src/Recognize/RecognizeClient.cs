/*
 * Runs one client connection to a speech-to-text server over a WebSocket and streams audio to it.
 * ConnectAsync opens the socket, reads a text handshake, sends a JSON CONFIG request and parses
 * the server's confirmation, which decides whether audio goes out raw or framed per source. Only
 * after that may StartReceiving launch a background loop that raises MessageReceived for each
 * complete text message. Every outgoing frame passes through one semaphore, and a static byte
 * counter sums audio across all instances to give TotalAudioDuration. OnDisconnected carries a
 * localized reason from the handshake, the receive path or the receive loop.
 */
using System;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize
{
    internal sealed class RecognizeClient : IDisposable
    {
        /// <summary>
        /// Enum values are written as their names by the string enum converter, so RequestType goes
        /// out as CONFIG rather than as a number.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        private readonly AvaloniaChatMessageHandler _chatMessageHandler;
        private readonly ITemplateProvider _templateProvider;
        /// <summary>
        /// Allows one send at a time, because a ClientWebSocket accepts only one outstanding send
        /// operation.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly string? _sonioxTranslationLanguage;
        /// <summary>
        /// Replaced on every connect attempt and set to null by Dispose or by
        /// CloseAndDisposeWebSocketAsync, so callers read it once into a local before using it.
        /// </summary>
        private System.Net.WebSockets.ClientWebSocket? _webSocket;
        /// <summary>
        /// Created only after a fully confirmed connection and linked to the caller's token, so
        /// cancelling either one stops the receive loop.
        /// </summary>
        private CancellationTokenSource? _receiveCts;
        // Use Interlocked for thread-safe access
        private static long _totalAudioBytes = 0;
        private AudioSourceType? _audioSourceForLogs;
        private long _sentAudioChunks;
        private long _sentAudioBytes;
        /// <summary>
        /// Together with the two counters above, reset by each ConnectAsync, so progress is tracked
        /// per connection.
        /// </summary>
        private DateTime _lastAudioSendLogAt = DateTime.MinValue;
        /// <summary>
        /// Keeps the "not open" message to a single log line per connection, however many chunks
        /// arrive after the socket drops.
        /// </summary>
        private bool _audioNotOpenLogged;
        /// <summary>
        /// Works as a 0/1 flag set through Interlocked, so only one receive loop runs for each
        /// connection.
        /// </summary>
        private int _receiveLoopStarted;

        public RecognizeClient(
            AvaloniaChatMessageHandler chatMessageHandler,
            ITemplateProvider templateProvider,
            string? sonioxTranslationLanguage = null)
        {
            _chatMessageHandler = chatMessageHandler;
            _templateProvider = templateProvider;
            _sonioxTranslationLanguage = sonioxTranslationLanguage;
            // The constructor builds a socket at once, but ConnectAsync discards it and builds a
            // fresh one on every attempt.
            _webSocket = CreateClientWebSocket();
        }

        public event Action<string>? MessageReceived;
        public event Action<RecognizeClient, string>? OnDisconnected;
        /// <summary>
        /// True only in the Open state; Connecting, CloseSent and CloseReceived all count as not
        /// connected.
        /// </summary>
        public bool IsConnected => _webSocket?.State == System.Net.WebSockets.WebSocketState.Open;
        public string? ServerUri { get; private set; }
        public bool UsesSourcePcm { get; private set; }
        public bool SonioxTranslationConfirmed { get; private set; }

        // Use Interlocked for thread-safe reads
        public static TimeSpan TotalAudioDuration
        {
            get
            {
                // PCM 16kHz, 16-bit mono = 32,000 bytes per second
                const int bytesPerSecond = 32000;
                // The count is converted at a fixed rate, so 64,000 bytes reads as two seconds.
                // Source PCM sends count only the PCM length, not the framing bytes.
                return TimeSpan.FromSeconds((double)Interlocked.Read(ref _totalAudioBytes) / bytesPerSecond);
            }
        }

        public async Task<bool> ConnectAsync(
            RuntimeConfiguration config,
            AudioSourceType? audioSourceOverride = null,
            CancellationToken cancellationToken = default,
            bool requestSourcePcm = false)
        {
            // Per-connection state is reset first, so counters and flags from an earlier session
            // never leak into this one.
            _audioSourceForLogs = audioSourceOverride ?? config.AudioSourceType;
            _sentAudioChunks = 0;
            _sentAudioBytes = 0;
            _lastAudioSendLogAt = DateTime.MinValue;
            _audioNotOpenLogged = false;
            UsesSourcePcm = false;
            SonioxTranslationConfirmed = false;
            Interlocked.Exchange(ref _receiveLoopStarted, 0);
            var userInfo = UserInfoStore.LoadUserInfo();
            var token = userInfo?.Token;
            // At least one attempt is made even when the host count is zero.
            var maxServerAttempts = Math.Max(1, ServerUriManager.HostsCount);
            Exception? lastError = null;

            for (var attempt = 0; attempt < maxServerAttempts; attempt++)
            {
                string? attemptedServer = null;
                try
                {
                    // Each attempt tears down the previous socket and its receive token source
                    // before a new socket is built, because a ClientWebSocket cannot be connected
                    // a second time.
                    await CloseAndDisposeWebSocketAsync(cancellationToken).ConfigureAwait(false);
                    _webSocket = CreateClientWebSocket();

                    attemptedServer = ServerUriManager.RestServerUri;
                    ServerUri = attemptedServer;

                    var uri = BuildConnectionUri(attemptedServer, config, token, requestSourcePcm);
                    // The token is masked by replacing its escaped form, which is how it appears
                    // in the query string, with asterisks.
                    var logUri = string.IsNullOrEmpty(token) ? uri : uri.Replace(Uri.EscapeDataString(token), "***");
                    LogHelper.Log($"Connecting to STT WebSocket URI: {logUri} (attempt {attempt + 1}/{maxServerAttempts})");
                    await _webSocket.ConnectAsync(new Uri(uri), cancellationToken).ConfigureAwait(false);

                    // The server's first text message is a status marker. If a close frame arrives
                    // instead, ReceiveTextAsync has already raised OnDisconnected and the
                    // handshake is empty.
                    var handshake = (await ReceiveTextAsync(cancellationToken).ConfigureAwait(false)).Trim();
                    LogHelper.Log($"Received STT handshake: '{handshake}'");

                    switch (handshake)
                    {
                        // A zero-balance or no-subscription marker ends the attempt with false and
                        // no retry, since another host would give the same answer.
                        case "[ZERO_BALANCE]":
                            OnDisconnected?.Invoke(this, TranslationManager.GetUiTranslation("stt_closed_zero_balance"));
                            _chatMessageHandler.ShowSystemMessage(
                                TranslationManager.GetUiTranslation("session_start_zero_balance"),
                                SystemMessageType.Default);
                            return false;

                        case "[NO_SUBSCRIPTION]":
                            OnDisconnected?.Invoke(this, TranslationManager.GetUiTranslation("stt_closed_no_subscription"));
                            _chatMessageHandler.ShowSystemMessage(
                                TranslationManager.GetUiTranslation("recognition_impossible_no_subscription"),
                                SystemMessageType.Default);
                            return false;
                    }

                    // The order matters: the CONFIG request must be answered before StartReceiving
                    // can be called, because the receive token source is created only on success.
                    await SendConfigurationAsync(config, audioSourceOverride, cancellationToken).ConfigureAwait(false);
                    // An unexpected confirmation throws InvalidOperationException, which the
                    // filter below does not catch, so it reaches the caller of ConnectAsync.
                    await WaitForConfigurationConfirmationAsync(cancellationToken, requestSourcePcm).ConfigureAwait(false);

                    _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    return true;
                }
                catch (Exception ex) when (ex is WebSocketException or TaskCanceledException or OperationCanceledException)
                {
                    lastError = ex;
                    LogHelper.Log($"STT WebSocket connection error: {ex.Message}");

                    // Another attempt happens only for a connection or timeout error, and only
                    // when an alternate host was chosen and attempts remain. Otherwise the method
                    // returns false right away.
                    if (attemptedServer is not null &&
                        ServerUriManager.IsConnectionOrTimeout(ex) &&
                        ServerUriManager.TryUseAlternateHost(attemptedServer, "STT WebSocket connect failed", ex) &&
                        attempt + 1 < maxServerAttempts)
                    {
                        continue;
                    }

                    return false;
                }
            }

            if (lastError is not null)
                LogHelper.Log($"Failed to connect STT WebSocket after trying servers: {lastError.Message}", lastError);

            return false;
        }

        private static string BuildConnectionUri(
            string serverUri,
            RuntimeConfiguration config,
            string? token,
            bool requestSourcePcm)
        {
            // Builds the query string in a fixed order. Free-text values are escaped, while
            // applicationMode and langMode are appended as their ToString forms.
            var builder = new StringBuilder(ServerUriManager.GetWebSocketSttServerUri(serverUri));
            builder.Append($"?userId={Uri.EscapeDataString(AppState.UserId)}");
            builder.Append($"&applicationMode={AppState.ApplicationMode}");
            builder.Append($"&langMode={config.SttModel}");
            builder.Append($"&clientVersion={Uri.EscapeDataString(Const.VERSION)}");
            builder.Append($"&language={Uri.EscapeDataString(config.Language)}");
            builder.Append($"&domain={Uri.EscapeDataString(ClientDomainSettings.CurrentDomain.ToString())}");
            // This flag asks the server for per-source framing; the confirmation message decides
            // whether it was accepted.
            if (requestSourcePcm)
                builder.Append("&audioProtocol=source-pcm-v1");
            // The token is left out entirely when it is null or empty, instead of being sent as an
            // empty value.
            if (!string.IsNullOrEmpty(token))
                builder.Append($"&token={Uri.EscapeDataString(token)}");
            return builder.ToString();
        }

        public void StartReceiving()
        {
            // The token source is captured in a local, so the loop keeps the token it started with
            // even if a later reconnect replaces the field.
            var receiveCts = _receiveCts;
            if (_webSocket?.State is not System.Net.WebSockets.WebSocketState.Open || receiveCts is null)
                throw new InvalidOperationException("STT WebSocket must be connected before receiving starts");
            // A repeated call on the same connection does nothing; ConnectAsync resets the flag
            // for the next one.
            if (Interlocked.Exchange(ref _receiveLoopStarted, 1) != 0)
                return;

            SafeTask.Run(() => ReceiveLoop(receiveCts.Token), "RecognizeClient.ReceiveLoop");
        }

        public async Task SendTextAsync(string message, CancellationToken cancellationToken = default)
        {
            // Sending on a closed socket is dropped with a log line, not an exception, and that
            // includes the CONFIG request.
            if (_webSocket?.State != System.Net.WebSockets.WebSocketState.Open)
            {
                LogHelper.Log("Cannot send text message, STT WebSocket is not open");
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(message);
            await SendPayloadAsync(bytes, WebSocketMessageType.Text, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendAudioAsync(byte[] audioChunk, CancellationToken cancellationToken = default)
        {
            // Raw chunks and source-framed chunks cannot be mixed, because the negotiated protocol
            // fixes which one the server expects.
            if (UsesSourcePcm)
                throw new InvalidOperationException("A negotiated source PCM connection requires an audio source");
            await SendAudioPayloadAsync(audioChunk, audioChunk.Length, cancellationToken).ConfigureAwait(false);
        }

        public Task SendSourceAudioAsync(
            AudioSourceType source,
            byte[] pcm,
            bool finalizeAfter,
            CancellationToken cancellationToken = default)
        {
            if (!UsesSourcePcm)
                throw new InvalidOperationException("Source PCM protocol was not negotiated");
            // The framed payload is sent, but only pcm.Length is counted toward totals and
            // progress.
            var payload = SourcePcmAudioProtocol.Encode(source, pcm, finalizeAfter);
            return SendAudioPayloadAsync(payload, pcm.Length, cancellationToken);
        }

        private async Task SendAudioPayloadAsync(
            byte[] audioChunk,
            int pcmBytes,
            CancellationToken cancellationToken)
        {
            // When the socket is closed, raw mode drops the chunk quietly. Source PCM mode throws,
            // so its caller sees the failure.
            if (_webSocket?.State != System.Net.WebSockets.WebSocketState.Open)
            {
                if (!_audioNotOpenLogged)
                {
                    _audioNotOpenLogged = true;
                    LogHelper.Log($"[STT audio skipped][{FormatSourceForLog()}] WebSocket is not open. State={_webSocket?.State.ToString() ?? "null"}");
                }

                if (UsesSourcePcm)
                    throw new WebSocketException("Source PCM WebSocket is not open");

                return;
            }

            Interlocked.Add(ref _totalAudioBytes, pcmBytes);
            await SendPayloadAsync(audioChunk, WebSocketMessageType.Binary, cancellationToken).ConfigureAwait(false);
            // A zero-length chunk, such as a finalize-only frame with empty PCM, is still sent but
            // does not count as a progress chunk.
            if (pcmBytes == 0)
                return;

            var chunks = Interlocked.Increment(ref _sentAudioChunks);
            var bytes = Interlocked.Add(ref _sentAudioBytes, pcmBytes);
            LogAudioSendProgress(chunks, bytes, pcmBytes);
        }

        private async Task SendPayloadAsync(
            byte[] bytes,
            WebSocketMessageType type,
            CancellationToken cancellationToken)
        {
            // Waiting respects cancellation; the lock is released in finally, so a send that fails
            // never blocks later sends.
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var socket = _webSocket ?? throw new InvalidOperationException("STT WebSocket is unavailable");
                // Each payload goes out as one complete message with endOfMessage true, so the
                // server never sees fragments from two sends interleaved.
                await socket.SendAsync(
                        new ArraySegment<byte>(bytes),
                        type,
                        endOfMessage: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(CancellationToken cancellationToken = default)
        {
            var webSocket = _webSocket;
            // The receive loop is cancelled before the close handshake, so it does not report the
            // shutdown as an error.
            _receiveCts?.Cancel();
            if (webSocket?.State == System.Net.WebSockets.WebSocketState.Open)
            {
                using var closeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The close handshake is limited to two seconds. On timeout or any other failure
                // the socket is aborted, so CloseAsync always finishes.
                closeCts.CancelAfter(TimeSpan.FromSeconds(2));
                try
                {
                    await webSocket
                        .CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                    webSocket.Abort();
                }
            }
        }

        /// <summary>
        /// Unlike CloseAsync, this does no close handshake. It cancels and disposes the receive
        /// token source and the socket, then clears both fields.
        /// </summary>
        public void Dispose()
        {
            _receiveCts?.Cancel();
            _receiveCts?.Dispose();
            _receiveCts = null;
            _webSocket?.Dispose();
            _webSocket = null;
        }

        private static System.Net.WebSockets.ClientWebSocket CreateClientWebSocket()
        {
            return new System.Net.WebSockets.ClientWebSocket();
        }

        private async Task SendConfigurationAsync(
            RuntimeConfiguration config,
            AudioSourceType? audioSourceOverride,
            CancellationToken cancellationToken)
        {
            // The period is held to 10–30 seconds: 5 becomes 10, 45 becomes 30. A corrected value
            // is saved to the stored settings and written back into the passed config object.
            var normalizedPeriod = Math.Clamp(config.MultiLangModelPeriodSec, 10, 30);
            if (normalizedPeriod != config.MultiLangModelPeriodSec)
            {
                AppState.Config.SetInt("MULTILANG_MODEL_PERIOD_SEC", normalizedPeriod);
                AppState.Config.Save();
                config.MultiLangModelPeriodSec = normalizedPeriod;
            }

            var selectedModel = _templateProvider.GetSelectedTemplateModelOrEmpty();
            var audioSource = audioSourceOverride ?? config.AudioSourceType;
            // The audio source override wins over the configured source, matching the source
            // recorded for logs in ConnectAsync.
            var configurationPayload = SttConfigurationPayloadBuilder.Build(
                config,
                selectedModel,
                audioSource,
                ClientDomainSettings.CurrentDomain,
                _sonioxTranslationLanguage);

            var configRequest = new RequestDto
            {
                RequestType = RequestType.CONFIG,
                Payload = configurationPayload
            };

            LogHelper.Log($"Sending STT CONFIG request: RequestType={configRequest.RequestType}, Payload length={configurationPayload.Length}, audioSource={audioSource}");

            await SendTextAsync(JsonSerializer.Serialize(configRequest, JsonOptions), cancellationToken)
                .ConfigureAwait(false);

            LogHelper.Log("STT CONFIG request sent successfully");
        }

        private async Task WaitForConfigurationConfirmationAsync(
            CancellationToken cancellationToken,
            bool sourcePcmRequested)
        {
            // The confirmation is the next text message after CONFIG, read before any receive loop
            // exists, so nothing else competes for it.
            var response = await ReceiveTextAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                (UsesSourcePcm, SonioxTranslationConfirmed) = SourcePcmAudioProtocol.ParseConfirmation(
                    response,
                    sourcePcmRequested,
                    _sonioxTranslationLanguage is not null);
            }
            catch (InvalidOperationException)
            {
                // The raw response is reported before rethrowing, so the failed connection leaves
                // a record of what the server actually sent.
                await ClientErrorReporter
                    .SendClientErrorAsync(AppState.UserId, $"[Unexpected STT response] {response}")
                    .ConfigureAwait(false);
                throw;
            }
        }

        private async Task<string> ReceiveTextAsync(CancellationToken cancellationToken = default)
        {
            // With no socket, an empty string comes back, and callers treat that the same as "no
            // message".
            if (_webSocket is null)
                return string.Empty;

            var buffer = new byte[4096];
            var builder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized by GetMaxCharCount for the buffer, so decoding one full 4096-byte read can
            // never overflow the char array.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            while (true)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);

                // A close frame raises OnDisconnected with the status code and description when
                // present, then returns an empty string instead of throwing.
                if (result.MessageType == WebSocketMessageType.Close || result.CloseStatus.HasValue)
                {
                    var message = result.CloseStatus is null
                        ? TranslationManager.TranslateUiText("Соединение с сервером было закрыто")
                        : TranslationManager.TranslateUiText(
                            $"Соединение с сервером было закрыто (код: {result.CloseStatus.Value}, причина: {result.CloseStatusDescription ?? "не указана"})");

                    OnDisconnected?.Invoke(this, message);
                    return string.Empty;
                }

                // Fragments are decoded with one stateful decoder, so a multi-byte UTF-8 character
                // split across two 4096-byte reads is joined correctly.
                var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                builder.Append(chars, 0, charCount);
                // Reads continue until EndOfMessage, so one returned string is always one whole
                // WebSocket message. Only Close is checked, so a binary message is decoded as text
                // too.
                if (result.EndOfMessage)
                    break;
            }

            return builder.ToString();
        }

        private async Task ReceiveLoop(CancellationToken cancellationToken)
        {
            try
            {
                // The loop ends when the socket leaves the Open state. After a close frame that
                // state becomes CloseReceived, so the empty result does not spin.
                while (_webSocket?.State == System.Net.WebSockets.WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    var message = await ReceiveTextAsync(cancellationToken).ConfigureAwait(false);
                    // Empty strings come from close frames or a missing socket, and they are never
                    // passed to MessageReceived.
                    if (string.IsNullOrEmpty(message))
                        continue;

                    MessageReceived?.Invoke(message);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                OnDisconnected?.Invoke(this, TranslationManager.TranslateUiText("операция была отменена"));
            }
            catch (WebSocketException ex)
            {
                LogHelper.Log($"STT WebSocket exception: {ex.Message}");
                OnDisconnected?.Invoke(this, TranslationManager.TranslateUiText("ошибка WebSocket"));
            }
            catch (Exception ex)
            {
                LogHelper.Log($"STT receive loop error: {ex.Message}");
                OnDisconnected?.Invoke(this, TranslationManager.TranslateUiText("ошибка соединения"));
            }
        }

        /// <summary>
        /// Lets other code push a message through the same MessageReceived subscribers the receive
        /// loop uses.
        /// </summary>
        internal void DispatchMessage(string message)
        {
            MessageReceived?.Invoke(message);
        }

        /// <summary>
        /// Used between connect attempts. The socket is closed politely when it can be, aborted
        /// when it is half-open, and disposed in every case.
        /// </summary>
        private async Task CloseAndDisposeWebSocketAsync(CancellationToken cancellationToken)
        {
            var webSocket = _webSocket;
            if (webSocket is null)
                return;

            try
            {
                _receiveCts?.Cancel();
                // Open and CloseReceived can still complete a close handshake. Errors are
                // swallowed so a reconnect attempt is never blocked by a dead socket.
                if (webSocket.State == System.Net.WebSockets.WebSocketState.Open ||
                    webSocket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                {
                    try
                    {
                        await webSocket
                            .CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Recreate", cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                else if (webSocket.State == System.Net.WebSockets.WebSocketState.Connecting ||
                         webSocket.State == System.Net.WebSockets.WebSocketState.CloseSent)
                {
                    // Connecting and CloseSent cannot finish a normal close from this side, so the
                    // socket is aborted.
                    webSocket.Abort();
                }
            }
            finally
            {
                _receiveCts?.Dispose();
                _receiveCts = null;
                webSocket.Dispose();
                // The field is cleared only if it still refers to this socket, so a socket
                // assigned meanwhile is not lost.
                if (ReferenceEquals(_webSocket, webSocket))
                    _webSocket = null;
            }
        }

        private void LogAudioSendProgress(long chunks, long bytes, int lastChunkBytes)
        {
            var now = DateTime.UtcNow;
            // The first three chunks always pass; after that, a new progress point is taken at
            // most every five seconds. For example, chunk 10 arriving two seconds after the last
            // point returns early.
            if (chunks > 3 && now - _lastAudioSendLogAt < TimeSpan.FromSeconds(5))
                return;

            _lastAudioSendLogAt = now;
        }

        private string FormatSourceForLog()
        {
            // Before any connect, or with no source configured, this returns UNKNOWN.
            return _audioSourceForLogs?.ToString() ?? "UNKNOWN";
        }
    }
}
