/*
 * Runs a local HttpListener that answers plain GET health checks and accepts WebSocket clients
 * whose Origin is not a web page. StartAsync starts the listener and a background accept loop.
 * Each accepted socket is served inline, so the loop takes no new client until that socket closes.
 * Incoming text frames are parsed as JSON and raised through OnMessageReceived.
 * GetTextFromBrowserAsync subscribes a one-shot handler, sends a getText command and waits for a
 * getTextResult reply or a timeout. _lock guards the current socket, and _requestLock keeps one
 * text request in flight.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// WebSocket-сервер для связи с Chrome Extension.
/// Слушает подключения от расширения и обрабатывает сообщения.
/// </summary>
internal sealed class ChromeWebSocketService : IDisposable
{
    private HttpListener? _listener;
    private WebSocket? _webSocket;
    /// <summary>
    /// Set by StartAsync and cleared by Stop; the accept loop reads it to tell a shutdown
    /// HttpListenerException from a transient one.
    /// </summary>
    private bool _isRunning;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Allows one text request at a time, because replies are matched only by their cmd name and a
    /// second waiter could take another's reply.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    private readonly string _url;

    public event Action? OnClientConnected;
    public event Action? OnClientDisconnected;
    public event Action<JsonElement>? OnMessageReceived;

    public ChromeWebSocketService(string url = "http://127.0.0.1:17866/")
    {
        _url = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
    }

    public bool IsConnected
    {
        get
        {
            lock (_lock)
            {
                return _webSocket?.State == WebSocketState.Open;
            }
        }
    }

    public async Task StartAsync()
    {
        // A repeated call while running returns early instead of adding another listener.
        if (_isRunning)
            return;

        _listener = new HttpListener();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _isRunning = true;

        // StartAsync returns once the listener is started, not when a client connects.
        SafeTask.Run(() => AcceptLoopAsync(_cts.Token), "ChromeWebSocketService.AcceptLoop");
        await Task.Yield();
    }

    public void Stop()
    {
        // Clearing _isRunning first lets the loop treat the HttpListenerException caused by
        // stopping the listener as shutdown rather than log it and retry.
        _isRunning = false;
        try { _cts.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
    }

    public void Dispose()
    {
        Stop();
        try { _webSocket?.Dispose(); } catch { }
        try { _listener?.Close(); } catch { }
        _cts.Dispose();
        _requestLock.Dispose();
    }

    /// <summary>
    /// Запрашивает получение текста из расширения.
    /// </summary>
    public async Task<string> GetTextFromBrowserAsync(string mode, int timeoutMs = 10000, CancellationToken cancellationToken = default)
    {
        await _requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WebSocket? ws;
            lock (_lock)
            {
                ws = _webSocket;
            }

            if (ws is null || ws.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket не подключен");

            // Continuations run asynchronously, so completing the source inside the event handler
            // does not resume this method on the handler's thread.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            void Handler(JsonElement json)
            {
                try
                {
                    if (!json.TryGetProperty("cmd", out var cmd))
                        return;

                    var command = cmd.GetString();
                    // Acknowledgements and other commands leave the handler subscribed, still
                    // waiting for getTextResult.
                    if (command == "getTextAck")
                        return;

                    if (command != "getTextResult")
                        return;

                    // A missing ok counts as false; a non-boolean ok throws and is reported
                    // through the catch below.
                    var ok = json.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
                    var text = json.TryGetProperty("text", out var textProp) ? textProp.GetString() ?? string.Empty : string.Empty;
                    var source = json.TryGetProperty("source", out var sourceProp) ? sourceProp.GetString() ?? string.Empty : string.Empty;
                    var url = json.TryGetProperty("url", out var urlProp) ? urlProp.GetString() ?? string.Empty : string.Empty;

                    // Success needs both ok and non-empty text; otherwise the reply's source and
                    // url go into the error.
                    if (ok && !string.IsNullOrEmpty(text))
                        tcs.TrySetResult(text);
                    else
                        tcs.TrySetException(new InvalidOperationException($"Ошибка извлечения текста: {source} {url}"));

                    // Detaches after the first result, so later getTextResult messages do not
                    // reach this finished source.
                    OnMessageReceived -= Handler;
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                    OnMessageReceived -= Handler;
                }
            }

            // Subscribing before the send keeps a fast reply from being missed.
            OnMessageReceived += Handler;
            try
            {
                await SendGetTextRequestAsync(mode, cancellationToken).ConfigureAwait(false);
                // With the default 10000 ms the wait ends after ten seconds; cancelling the token
                // also ends the delay, and that surfaces as TimeoutException.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(false);
                if (completed != tcs.Task)
                    throw new TimeoutException("Таймаут ожидания ответа от расширения");

                // Rethrows any error the handler set, such as a failed extraction.
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit, including timeout and send failure; removing a handler that
                // is already gone does nothing.
                OnMessageReceived -= Handler;
            }
        }
        finally
        {
            _requestLock.Release();
        }
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            // A closed listener ends the loop, an HttpListenerException ends it only after Stop,
            // and any other error is logged and the loop tries again.
            try
            {
                if (_listener is null)
                    break;

                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException) { break; }
            catch (HttpListenerException) when (!_isRunning) { break; }
            catch (Exception ex)
            {
                LogHelper.Log("Chrome WebSocket listener error: " + ex.Message, ex);
                continue;
            }

            // Plain HTTP requests get a health reply and never become the client socket.
            if (!context.Request.IsWebSocketRequest)
            {
                await HandleHealthRequestAsync(context).ConfigureAwait(false);
                continue;
            }

            // Pages served over http, https or file send such an Origin and are refused with 403.
            if (!IsExtensionOrigin(context.Request.Headers["Origin"]))
            {
                try
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                }
                catch { }
                continue;
            }

            try
            {
                var wsContext = await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);

                lock (_lock)
                {
                    // A socket still stored is aborted and disposed, so only the newest connection
                    // is kept.
                    if (_webSocket != null && !ReferenceEquals(_webSocket, wsContext.WebSocket))
                    {
                        try
                        {
                            _webSocket.Abort();
                            _webSocket.Dispose();
                        }
                        catch { }
                    }

                    _webSocket = wsContext.WebSocket;
                }

                OnClientConnected?.Invoke();
                // Served inline: no further request is accepted until this socket closes.
                await HandleWebSocketConnectionAsync(wsContext.WebSocket, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Log("Chrome WebSocket accept error: " + ex.Message, ex);
                try
                {
                    // If the upgrade fails, a 500 is attempted on the raw response, and errors
                    // while closing it are ignored.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch { }
            }
        }
    }

    private static bool IsExtensionOrigin(string? origin)
    {
        if (origin is null)
            return true;

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;

        return uri.Scheme != Uri.UriSchemeHttp
            && uri.Scheme != Uri.UriSchemeHttps
            && uri.Scheme != Uri.UriSchemeFile;
    }

    private static async Task HandleHealthRequestAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath;
            // Only GET on "/" or "/health" gets 200 with body OK; any other method or path gets
            // 404.
            if (context.Request.HttpMethod == "GET" && (path == "/health" || path == "/"))
            {
                var payload = Encoding.UTF8.GetBytes("OK");
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/plain";
                await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                context.Response.Close();
                return;
            }

            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch
        {
            // ignore
        }
    }

    private async Task HandleWebSocketConnectionAsync(WebSocket webSocket, CancellationToken cancellationToken)
    {
        // The 64 KiB buffer is reused for each read; a longer message arrives over several reads
        // and is collected in the memory stream.
        var buffer = new byte[64 * 1024];
        try
        {
            while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                using var memory = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    // A Close frame is answered with a normal closure and ends this connection.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        try
                        {
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", cancellationToken).ConfigureAwait(false);
                        }
                        catch { }
                        OnClientDisconnected?.Invoke();
                        return;
                    }

                    if (result.Count > 0)
                        memory.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Binary messages are collected but dropped; only text is decoded as UTF-8 and
                // parsed.
                if (result.MessageType != WebSocketMessageType.Text)
                    continue;

                var bytes = memory.ToArray();
                var message = Encoding.UTF8.GetString(bytes);
                ProcessMessage(message);
            }
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
        catch (Exception ex)
        {
            LogHelper.Log("Chrome WebSocket receive error: " + ex.Message, ex);
        }
        finally
        {
            try { webSocket.Dispose(); } catch { }
            lock (_lock)
            {
                // Clears the field only if it still points at this socket, so a newer connection
                // stored by the accept loop is kept.
                if (ReferenceEquals(_webSocket, webSocket))
                    _webSocket = null;
            }
            OnClientDisconnected?.Invoke();
        }
    }

    private void ProcessMessage(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            // The root is cloned because the document is disposed when this method returns, while
            // subscribers read the element later.
            var root = doc.RootElement.Clone();
            // The event is handed to SafeTask.Run rather than raised inline in the receive loop.
            SafeTask.Run(() => OnMessageReceived?.Invoke(root), "ChromeWebSocketService.OnMessageReceived");
        }
        catch (Exception ex)
        {
            LogHelper.Log("Chrome WebSocket JSON parse error: " + ex.Message, ex);
        }
    }

    private async Task SendGetTextRequestAsync(string mode, CancellationToken cancellationToken)
    {
        WebSocket? ws;
        lock (_lock)
        {
            ws = _webSocket;
        }

        // The socket is read again under the lock, because it may have closed or changed since the
        // caller's check.
        if (ws is null || ws.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket не подключен");

        // The anonymous type serializes to {"cmd":"getText","mode":...}, with property names as
        // written, and is sent as one text frame.
        var data = JsonSerializer.SerializeToUtf8Bytes(new { cmd = "getText", mode });
        await ws.SendAsync(data, WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
    }
}
