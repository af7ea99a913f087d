// Stand-in for the Melvalin product's backend: its speech recognition is not rebuilt. The stand-in
// measures the received 16 kHz 16-bit mono PCM: partial results name each stretch of sound above a
// level with its length ("sound-340ms"), and when a phrase ends after a pause its audio goes to
// Debian's pocketsphinx (packages pocketsphinx, pocketsphinx-en-us) for the phrase's words. A VELBEDEX
// connection of the MULTI_LANG_STREAM model is told "Принимаю аудио..." when it is ready, as the service does.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melvalin.ServerStub;

/// <summary>Turns PCM into one word per stretch of sound while it is heard; a phrase ends after a pause with the words pocketsphinx hears in it.</summary>
public sealed class SoundWords(int phraseSilenceMs)
{
    private const int FrameBytes = 640; // 20 ms of 16 kHz 16-bit mono
    private const double Level = 500;   // RMS of a frame that counts as sound (about -36 dBFS)
    private const int WordGapMs = 120, MinWordMs = 60, PartialEveryMs = 200;
    private readonly byte[] _frame = new byte[FrameBytes];
    private readonly List<int> _words = new();
    private readonly MemoryStream _phrase = new(); // the phrase's audio, from its first sound on
    private int _fill, _wordMs, _gapMs, _quietMs, _partialAtMs;
    private bool _inWord;

    /// <summary>Feeds audio; returns the results it completes: (final?, text).</summary>
    public List<(bool Final, string Text)> Feed(ReadOnlySpan<byte> pcm)
    {
        var results = new List<(bool, string)>();
        while (pcm.Length > 0)
        {
            var n = Math.Min(FrameBytes - _fill, pcm.Length);
            pcm[..n].CopyTo(_frame.AsSpan(_fill));
            pcm = pcm[n..];
            if ((_fill += n) == FrameBytes) { _fill = 0; Step(results); }
        }
        return results;
    }

    private void Step(List<(bool, string)> results)
    {
        double sum = 0;
        for (var i = 0; i < FrameBytes; i += 2) { double v = (short)(_frame[i] | _frame[i + 1] << 8); sum += v * v; }
        var loud = Math.Sqrt(sum / (FrameBytes / 2)) >= Level;
        if (loud || _inWord || _words.Count > 0) _phrase.Write(_frame);
        else _phrase.SetLength(0); // a blip too short to be a word is no part of the next phrase
        if (loud)
        {
            if (!_inWord) { _inWord = true; _wordMs = _partialAtMs = 0; }
            _wordMs += 20 + _gapMs;
            _gapMs = _quietMs = 0;
            if (_wordMs - _partialAtMs >= PartialEveryMs) { _partialAtMs = _wordMs; results.Add((false, Text())); }
        }
        else if (_inWord)
        {
            if ((_gapMs += 20) < WordGapMs) return;
            _quietMs = _gapMs;
            EndWord();
            if (_words.Count > 0) results.Add((false, Text()));
        }
        else if (_words.Count > 0 && (_quietMs += 20) >= phraseSilenceMs && Flush() is { } text)
            results.Add((true, text));
    }

    private void EndWord()
    {
        if (_inWord && _wordMs >= MinWordMs) _words.Add(_wordMs);
        _inWord = false;
        _gapMs = 0;
    }

    /// <summary>Ends the phrase now: its words, the stretches of sound when pocketsphinx hears no words, or null when nothing was heard.</summary>
    public string? Flush()
    {
        EndWord();
        var text = _words.Count == 0 ? null : Recognize(_phrase.ToArray()) is { Length: > 0 } words ? words : Text();
        _words.Clear();
        _phrase.SetLength(0);
        return text;
    }

    /// <summary>The words that pocketsphinx_continuous hears in 16 kHz 16-bit mono PCM, written to a WAV file for it.</summary>
    private static string Recognize(byte[] pcm)
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
            }
            using var sphinx = Process.Start(new ProcessStartInfo("pocketsphinx_continuous", ["-infile", path, "-logfn", "/dev/null"]) { RedirectStandardOutput = true })!;
            var lines = sphinx.StandardOutput.ReadToEnd();
            sphinx.WaitForExit();
            return string.Join(" ", lines.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally { File.Delete(path); }
    }

    private string Text() => string.Join(" ", _words.Append(_inWord ? _wordMs : 0).Where(ms => ms > 0).Select(ms => $"sound-{ms}ms"));
}

/// <summary>One open STT WebSocket: raw PCM, or source-pcm-v1 frames (see the client's SourcePcmAudioProtocol).</summary>
public sealed class SttConnection(WebSocket ws, string userId, int silenceMs, string? translationLanguage, bool sourcePcm)
{
    private static readonly string?[] SourceNames = ["SPEAKER", "MICROPHONE"];
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Dictionary<int, SoundWords> _recognizers = new();
    private int _segment;
    public string UserId { get; } = userId;

    /// <summary>Measures one binary frame; returns the results it completes.</summary>
    public List<(bool Final, string Text, string? Source)> Feed(byte[] frame)
    {
        lock (_recognizers)
        {
            if (!sourcePcm) return Words(-1).Feed(frame).Select(r => (r.Final, r.Text, (string?)null)).ToList();
            // Header: version 1, source (0 speaker, 1 microphone), flags (bit 0: finalize after), reserved.
            if (frame.Length < 4 || frame[0] != 1 || frame[1] > 1) return [];
            var words = Words(frame[1]);
            var results = words.Feed(frame.AsSpan(4)).Select(r => (r.Final, r.Text, SourceNames[frame[1]])).ToList();
            if ((frame[2] & 1) != 0 && words.Flush() is { } text) results.Add((true, text, SourceNames[frame[1]]));
            return results;
        }
    }

    private SoundWords Words(int source) => _recognizers.TryGetValue(source, out var w) ? w : _recognizers[source] = new SoundWords(silenceMs);

    public async Task SendAsync(string text)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }

    public async Task SendResultsAsync(IEnumerable<(bool Final, string Text, string? Source)> results)
    {
        // The client drops a raw connection's result that the last phrase of its source starts
        // with (FinalDuplicateFilter), which a final repeating its partial would be: a raw
        // connection gets each phrase once, when it ends.
        foreach (var (final, text, source) in results.Where(r => r.Final || sourcePcm))
        {
            var msg = new JsonObject { ["type"] = final ? "FINAL_REFINEMENT" : "PARTIAL", ["alternatives"] = new JsonArray(text) };
            if (source is not null) msg["source"] = source;
            if (translationLanguage is not null)
            {
                msg["segmentId"] = $"s-{_segment}";
                msg["translation"] = $"({translationLanguage}) {text}";
            }
            if (final) _segment++;
            await SendAsync(msg.ToJsonString());
        }
    }

    /// <summary>"Recognize now": the text heard so far as a final result, or [NO_TEXT].</summary>
    public async Task RecognizeNowAsync()
    {
        await SendAsync("[START_RECOGNIZE]");
        List<(bool, string, string?)> results;
        lock (_recognizers)
            results = _recognizers.Select(kv => (true, kv.Value.Flush(), kv.Key < 0 ? null : SourceNames[kv.Key]))
                .Where(r => r.Item2 is not null).Select(r => (r.Item1, r.Item2!, r.Item3)).ToList();
        if (results.Count == 0) await SendAsync("[NO_TEXT]");
        else await SendResultsAsync(results);
        await SendAsync("{\"type\":\"FINISH_RECOGNIZE\",\"alternatives\":[]}");
    }
}

public static class Stt
{
    public static void Map(WebApplication app, StubState s)
    {
        app.Map("/stt", ctx => HandleAsync(ctx, s));
        app.MapPost("/stt/recognize-now", async (string userId) =>
        {
            var open = s.SttConnections.Values.Where(c => c.UserId == userId).ToList();
            foreach (var c in open) await c.RecognizeNowAsync();
            return open.Count == 0 ? Results.Json(new { message = "No open recognition connection." }, statusCode: 409) : Results.Ok();
        });
        app.MapPost("/stt/manual-recognize", async (HttpRequest req) =>
        {
            var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files.GetFile("file") : null;
            if (file is null) return Results.Json(new { message = "A multipart part named 'file' is required." }, statusCode: 400);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var words = new SoundWords(600);
            var texts = words.Feed(WavData(ms.ToArray())).Where(r => r.Final).Select(r => r.Text).ToList();
            if (words.Flush() is { } rest) texts.Add(rest);
            return Results.Json(new { text = string.Join(" ", texts) });
        });
    }

    /// <summary>The samples of a RIFF/WAVE file's data chunk (the whole input when it has no header).</summary>
    public static byte[] WavData(byte[] wav)
    {
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return wav;
        for (var i = 12; i + 8 <= wav.Length;)
        {
            var size = BitConverter.ToInt32(wav, i + 4);
            if (Encoding.ASCII.GetString(wav, i, 4) == "data") return wav[(i + 8)..Math.Min(wav.Length, i + 8 + size)];
            i += 8 + size + (size & 1);
        }
        return [];
    }

    private static async Task HandleAsync(HttpContext ctx, StubState s)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var userId = ctx.Request.Query["userId"].ToString();
        var langMode = ctx.Request.Query["langMode"].ToString();
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var id = Guid.NewGuid();
        try
        {
            // The billing stand-in refuses unpaid users, as the client's own checks do.
            var account = s.Account(userId);
            var greeting = !account.Subscriptions.Any(x => x.EndMoscow > DateTime.UtcNow.AddHours(3)) ? "[NO_SUBSCRIPTION]"
                : account.Balances.GetValueOrDefault(langMode) <= 0 ? "[ZERO_BALANCE]" : "[CONNECTED]";
            await ws.SendAsync(Encoding.UTF8.GetBytes(greeting), WebSocketMessageType.Text, true, ctx.RequestAborted);
            if (greeting != "[CONNECTED]")
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, greeting, ctx.RequestAborted);
                return;
            }

            var (type, first) = await ReceiveAsync(ws, ctx.RequestAborted);
            if (type != WebSocketMessageType.Text || ParseConfig(Encoding.UTF8.GetString(first)) is not { } config)
            {
                if (type != WebSocketMessageType.Close)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "CONFIG expected", ctx.RequestAborted);
                return;
            }
            var sourcePcm = ctx.Request.Query["audioProtocol"] == "source-pcm-v1";
            var conn = new SttConnection(ws, userId, config.SilenceMs, config.Translation, sourcePcm);
            await conn.SendAsync(Confirmation(sourcePcm, config.Translation is not null));
            s.SttConnections[id] = conn;
            // The service's start-up notice: a VELBEDEX client of the streaming model shows no recognition text
            // until it arrives (its RecognitionSessionInitialization); no other connection gets it.
            if (ctx.Request.Query["domain"] == "VELBEDEX" && langMode == "MULTI_LANG_STREAM")
                await conn.SendAsync(new JsonObject { ["type"] = "PARTIAL", ["alternatives"] = new JsonArray("Принимаю аудио...") }.ToJsonString());
            while (true)
            {
                var (kind, data) = await ReceiveAsync(ws, ctx.RequestAborted);
                if (kind == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", ctx.RequestAborted);
                    return;
                }
                if (kind == WebSocketMessageType.Text)
                {
                    if (Encoding.UTF8.GetString(data).Contains("FINISH_MANUAL_RECOGNIZE")) await conn.RecognizeNowAsync();
                    continue;
                }
                await conn.SendResultsAsync(conn.Feed(data));
            }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        finally { s.SttConnections.TryRemove(id, out _); }
    }

    /// <summary>Silence ms and translation language from CONFIG; null when the message is not CONFIG.</summary>
    private static (int SilenceMs, string? Translation)? ParseConfig(string message)
    {
        try
        {
            var dto = JsonNode.Parse(message);
            if ((string?)dto?["requestType"] != "CONFIG") return null;
            var payload = (string?)dto["payload"] is { Length: > 0 } p ? JsonNode.Parse(p) as JsonObject : null;
            // Payload of the client's SttConfigurationPayloadBuilder: silenceMs, translationLanguage (null unless asked), …
            var silence = payload?["silenceMs"] is JsonValue v && v.TryGetValue<int>(out var ms) ? ms : 600;
            var translation = payload?["translationLanguage"] is JsonValue t && t.TryGetValue<string>(out var lang) && lang.Length > 0 ? lang : null;
            return (Math.Clamp(silence, 200, 5000), translation);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The CONFIG confirmation that the client's SourcePcmAudioProtocol.ParseConfirmation accepts.</summary>
    private static string Confirmation(bool sourcePcm, bool translation) =>
        new JsonObject { ["type"] = "CONFIG_CONFIRMED", ["audioProtocol"] = sourcePcm ? "source-pcm-v1" : "raw", ["translation"] = translation }.ToJsonString();

    private static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return (r.MessageType, []);
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return (r.MessageType, ms.ToArray());
        }
    }
}
