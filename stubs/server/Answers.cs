// Stand-in for the Melvalin product's backend: the AI answer service is not rebuilt, so every answer
// here is computed from the request (question, model, template, images, files), never a fixed reply.
// It also computes the session-history statistics from the posted text.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Melvalin.ServerStub;

public static partial class Answers
{
    public static void Map(WebApplication app, StubState s)
    {
        app.MapPost("/getAnswerStream2", (HttpContext ctx) => StreamJsonRequestAsync(ctx, s));
        app.MapPost("/answer/stream", (HttpContext ctx) => StreamJsonRequestAsync(ctx, s));
        app.MapPost("/getAnswerStreamByClipboardText", (HttpContext ctx) => StreamJsonRequestAsync(ctx, s));
        app.MapPost("/getAnswerStreamByScreenShotWithImage", (HttpContext ctx) => StreamMultipartRequestAsync(ctx, s));
        app.MapPost("/answer/shot/stream", (HttpContext ctx) => StreamMultipartRequestAsync(ctx, s));
        app.MapPost("/translateRecognizedText", (JsonObject r) =>
        {
            var lang = (string?)r["template"]?["recognizedPhrasesTranslationLanguage"];
            return Results.Json(new { answerText = $"({(string.IsNullOrEmpty(lang) ? "?" : lang)}) {(string?)r["text"]}" });
        });
        app.MapPost("/cv/summary", async (HttpContext ctx) => s.UserIdOf(ctx) is null
            ? Results.Json(new { message = "Session expired: sign in again." }, statusCode: 401)
            : await CvAnswerAsync(ctx.Request, "language"));
        app.MapPost("/generate-template-from-cv", (HttpRequest req) => CvAnswerAsync(req, "request"));
        app.MapPost("/v1/chat/completions", (HttpContext ctx) => ChatCompletionsAsync(ctx));
        app.MapPost("/api/v1/chat/completions", (HttpContext ctx) => ChatCompletionsAsync(ctx));
        app.MapPost("/api/session-history/statistics", async (HttpRequest req) =>
        {
            var body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
            if (req.ContentType?.Contains("json") == true)
                body = (string?)JsonNode.Parse(body)?["input"] ?? "";
            return Results.Json(new { statistics = Statistics(body) });
        });
    }

    /// <summary>A template description computed from the uploaded CV's own text: a PDF's through Debian's pdftotext
    /// (poppler-utils), a DOCX's document part, a text file as it is. A CV with no text is refused in the language asked.</summary>
    private static async Task<IResult> CvAnswerAsync(HttpRequest req, string extraPart)
    {
        var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
        var file = form?.Files.GetFile("file");
        if (file is null) return Results.Json(new { message = "A multipart part named 'file' is required." }, statusCode: 400);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var bytes = ms.ToArray();
        var kind = bytes is [(byte)'%', (byte)'P', ..] ? "PDF" : bytes is [(byte)'P', (byte)'K', ..] ? "DOCX" : "text";
        var text = kind == "PDF" ? await PdfTextAsync(bytes) : kind == "DOCX" ? DocxText(bytes) : Encoding.UTF8.GetString(bytes);
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return Results.Json(new { message = form!["language"] == "ru" ? $"В файле резюме «{file.FileName}» нет текста." : $"The CV file «{file.FileName}» holds no text." }, statusCode: 400);
        return Results.Json(new { answerText = $"Interview template for the candidate of the CV **{file.FileName}** ({kind}, {words.Length} words); {extraPart}: `{form![extraPart]}`.\n\n"
            + $"The CV reads: \"{string.Join(" ", words.Take(60))}{(words.Length > 60 ? " …" : "")}\"" });
    }

    /// <summary>The text of a PDF, as Debian's pdftotext reads it (empty when it reads none).</summary>
    private static async Task<string> PdfTextAsync(byte[] pdf)
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(path, pdf);
            using var tool = Process.Start(new ProcessStartInfo("pdftotext", ["-q", path, "-"]) { RedirectStandardOutput = true })!;
            var text = await tool.StandardOutput.ReadToEndAsync();
            await tool.WaitForExitAsync();
            return text;
        }
        finally { File.Delete(path); }
    }

    /// <summary>The text runs (w:t) of a DOCX's word/document.xml.</summary>
    private static string DocxText(byte[] docx)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(docx));
            using var reader = new StreamReader(zip.GetEntry("word/document.xml")?.Open() ?? Stream.Null);
            return string.Join(" ", Regex.Matches(reader.ReadToEnd(), "<w:t(?: [^>]*)?>([^<]*)</w:t>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
        }
        catch (InvalidDataException) { return ""; }
    }

    private static async Task StreamJsonRequestAsync(HttpContext ctx, StubState s)
    {
        JsonObject? req;
        try { req = (await JsonNode.ParseAsync(ctx.Request.Body)) as JsonObject; }
        catch (JsonException) { req = null; }
        if (req is null) { ctx.Response.StatusCode = 400; return; }
        if (KeylessCustomApi(req) is { } refusal) { await refusal.ExecuteAsync(ctx); return; }
        await StreamTextAsync(ctx, Compose(req, ImagesOf(req), s));
    }

    /// <summary>A request in the user's own key mode (customApiConfig) without a key cannot reach the provider.</summary>
    private static IResult? KeylessCustomApi(JsonObject req) =>
        req["customApiConfig"] is JsonObject c && string.IsNullOrWhiteSpace((string?)c["apiKey"])
            ? Results.Json(new { message = $"No API key for the custom provider {(string?)c["provider"]}." }, statusCode: 400)
            : null;

    private static async Task StreamMultipartRequestAsync(HttpContext ctx, StubState s)
    {
        if (!ctx.Request.HasFormContentType) { ctx.Response.StatusCode = 400; return; }
        var form = await ctx.Request.ReadFormAsync();
        JsonObject? req = null;
        var dto = form.Files.GetFile("requestDto") is { } part
            ? await new StreamReader(part.OpenReadStream()).ReadToEndAsync()
            : form["requestDto"].ToString();
        try { req = JsonNode.Parse(dto) as JsonObject; } catch (JsonException) { }
        if (req is null) { ctx.Response.StatusCode = 400; return; }
        if (KeylessCustomApi(req) is { } refusal) { await refusal.ExecuteAsync(ctx); return; }
        var images = ImagesOf(req);
        foreach (var f in form.Files.GetFiles("screenshots"))
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            images.Add(ms.ToArray());
        }
        await StreamTextAsync(ctx, Compose(req, images, s));
    }

    private static List<byte[]> ImagesOf(JsonObject req)
    {
        var urls = (req["imagesBase64"] as JsonArray)?.Select(x => (string?)x).ToList() ?? new();
        urls.Add((string?)req["imageBase64"]);
        return urls.Where(u => !string.IsNullOrEmpty(u)).Select(u => DecodeDataUrl(u!)).OfType<byte[]>().ToList();
    }

    private static byte[]? DecodeDataUrl(string url)
    {
        try { return Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The markdown answer for one request, or NOQ for an automatic request with no question in it.</summary>
    public static string Compose(JsonObject req, List<byte[]> images, StubState? s = null)
    {
        var text = (string?)req["text"] ?? "";
        bool Flag(string name) => (bool?)req[name] == true;
        var shot = Flag("shotRequest") || images.Count > 0;
        var automatic = !shot && !Flag("manualRequest") && !Flag("fromInputLine") && !Flag("retryQuestion") && !Flag("reviewCode") && !Flag("advisorRequest");
        if (automatic && !IsQuestion(text)) return "NOQ";

        // With the user's own key (customApiConfig) the answer comes from that provider's model.
        var custom = req["customApiConfig"] as JsonObject;
        var model = (string?)(custom ?? req)[custom is null ? (shot ? "shotAiModel" : "aiModel") : (shot ? "shotAiModelName" : "aiModelName")] ?? "?";
        var effort = (string?)(custom ?? req)[custom is null ? (shot ? "shotAiModelEffort" : "aiModelEffort") : "aiModelEffort"];
        var sb = new StringBuilder("### Answer of the backend stand-in\n\n");
        if (custom is not null && (string?)custom["apiKey"] is { } key)
            sb.Append($"**Provider:** {(string?)custom["provider"]} with the user's key …{key[Math.Max(0, key.Length - 4)..]}\n\n");
        if (text != "[SCREENSHOT_IMAGE]")
            sb.Append(shot ? $"**Text of the shot** ({text.Length} characters): {FirstLine(text)}\n\n" : $"**Question:** {text}\n\n");
        sb.Append($"**Model:** `{model}` (effort: {(string.IsNullOrEmpty(effort) ? "default" : effort)})\n\n");
        sb.Append($"**Template:** {TemplateOf(req, shot, s)}\n\n");
        if ((req["chatHistory"] as JsonArray)?.Count is > 0 and var n)
            sb.Append($"**History:** {n} earlier message(s)\n\n");
        if (images.Count > 0)
        {
            sb.Append($"**Screenshots:** {images.Count} image(s)\n");
            for (var i = 0; i < images.Count; i++)
                sb.Append(ImageSize(images[i]) is var (fmt, w, h) ? $"{i + 1}. {fmt} {w}×{h} px, {images[i].Length} bytes\n" : $"{i + 1}. unknown format, {images[i].Length} bytes\n");
            sb.Append('\n');
        }
        var words = WordRegex().Matches(text == "[SCREENSHOT_IMAGE]" ? "" : text).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        if (words.Count > 0)
        {
            sb.Append("Words of the question:\n");
            foreach (var w in words) sb.Append($"- **{w}** ({w.Length} letter(s))\n");
            sb.Append("\n```python\nwords = [").Append(string.Join(", ", words.Select(w => JsonSerializer.Serialize(w, JsonOptions))))
              .Append($"]\nprint(len(words), max(words, key=len))  # {words.Count} {words.MaxBy(w => w.Length)}\n```\n");
        }
        return sb.ToString();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string TemplateOf(JsonObject req, bool shot, StubState? s)
    {
        if (shot && req["shotTemplateData"] is JsonObject st)
            return $"{(string?)st["name"]}: {(string?)st["description"]}";
        if (req["templateData"] is JsonObject td)
            return $"inline ({(string?)td["templateAnswerType"]}): {(string?)td["templateDescription"]}";
        var id = (long?)req["templateId"];
        if (id is null) return "none";
        var list = s is not null && s.Templates.TryGetValue((string?)req["userId"] ?? "", out var l) ? l : null;
        JsonObject? t = null;
        if (list is not null) lock (list) t = list.FirstOrDefault(x => (long?)x["id"] == id);
        return t is null ? $"#{id} (not on this server)" : $"#{id} \"{(string?)t["name"]}\": {(string?)t[shot ? "shotPrompt" : "description"]}";
    }

    private static readonly string[] QuestionWords =
    [
        "what", "how", "why", "when", "where", "which", "who", "whom", "whose", "can", "could", "would", "should", "is", "are",
        "do", "does", "did", "explain", "describe", "tell", "что", "как", "почему", "зачем", "когда", "где", "какой", "какая",
        "какое", "какие", "кто", "чем", "сколько", "можно", "можете", "расскажи", "расскажите", "объясни", "объясните", "опиши", "опишите"
    ];

    public static bool IsQuestion(string text) =>
        text.Contains('?') || WordRegex().Match(text) is { Success: true } m && QuestionWords.Contains(m.Value.ToLowerInvariant());

    private static string FirstLine(string text) => text.Split('\n', 2)[0].Trim() is var l && l.Length > 120 ? l[..120] + "…" : text.Split('\n', 2)[0].Trim();

    /// <summary>Format and pixel size read from a PNG or JPEG header.</summary>
    public static (string Format, int Width, int Height)? ImageSize(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ("PNG", System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return null;
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                return ("JPEG", b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
            i += 2 + (b[i + 2] << 8 | b[i + 3]);
        }
        return null;
    }

    /// <summary>Writes the text as chunked UTF-8 in several flushed pieces.</summary>
    private static async Task StreamTextAsync(HttpContext ctx, string text)
    {
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        foreach (var piece in Pieces(text))
        {
            await ctx.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(piece), ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            await Task.Delay(20, ctx.RequestAborted);
        }
    }

    private static IEnumerable<string> Pieces(string text)
    {
        const int size = 48;
        for (var i = 0; i < text.Length; i += size)
            yield return text.Substring(i, Math.Min(size, text.Length - i));
    }

    /// <summary>OpenAI-compatible chat completions for the direct custom-key clients, streamed as SSE when asked.</summary>
    private static async Task ChatCompletionsAsync(HttpContext ctx)
    {
        // The OpenAI API answers a missing or unknown key with 401. This stub checks only that the
        // Authorization header starts with "Bearer ", so any key string after that prefix is
        // accepted and never validated.
        if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = new { message = "No API key provided.", type = "invalid_request_error" } });
            return;
        }
        var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject();
        var messages = (body["messages"] as JsonArray ?? new()).OfType<JsonObject>().ToList();
        string TextOf(JsonNode? c) => c is JsonArray parts
            ? string.Join("\n", parts.OfType<JsonObject>().Where(p => (string?)p["type"] == "text").Select(p => (string?)p["text"]))
            : (string?)c ?? "";
        var last = messages.LastOrDefault(m => (string?)m["role"] == "user");
        var images = messages.Select(m => m["content"]).OfType<JsonArray>().SelectMany(p => p.OfType<JsonObject>())
            .Select(p => (string?)p["image_url"]?["url"] ?? (string?)p["image_url"]).Where(u => u is not null)
            .Select(u => DecodeDataUrl(u!)).OfType<byte[]>().ToList();
        var system = messages.FirstOrDefault(m => (string?)m["role"] == "system");
        var model = (string?)body["model"] ?? "?";
        var effort = (string?)body["reasoning_effort"] ?? (string?)body["reasoning"]?["effort"];
        var req = new JsonObject
        {
            ["text"] = images.Count > 0 && TextOf(last?["content"]).Length == 0 ? "[SCREENSHOT_IMAGE]" : TextOf(last?["content"]),
            ["manualRequest"] = true,
            ["aiModel"] = model, ["shotAiModel"] = model,
            ["aiModelEffort"] = effort, ["shotAiModelEffort"] = effort,
            ["chatHistory"] = new JsonArray(messages.Where(m => m != last && m != system).Select(m => (JsonNode)JsonValue.Create(TextOf(m["content"]))).ToArray()),
        };
        if (system is not null)
            req[images.Count > 0 ? "shotTemplateData" : "templateData"] = images.Count > 0
                ? new JsonObject { ["name"] = "system", ["description"] = TextOf(system["content"]) }
                : new JsonObject { ["templateAnswerType"] = "system", ["templateDescription"] = TextOf(system["content"]) };
        var answer = Compose(req, images);
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        if ((bool?)body["stream"] != true)
        {
            // OpenAI's chat.completion object also carries created and usage fields, which this
            // stub leaves out; it sends only id, object, model and choices. Its message content is
            // the text that Compose builds from the request.
            await ctx.Response.WriteAsJsonAsync(new { id, @object = "chat.completion", model, choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } } });
            return;
        }
        ctx.Response.ContentType = "text/event-stream; charset=utf-8";
        async Task SendAsync(object delta, string? finish)
        {
            // OpenAI's stream chunks also carry a created timestamp, which this stub omits. The
            // order of events still follows OpenAI streaming: a role chunk first, then content
            // pieces, an empty delta with finish_reason stop, and a final [DONE] line.
            var chunk = JsonSerializer.Serialize(new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta, finish_reason = finish } } });
            await ctx.Response.WriteAsync($"data: {chunk}\n\n", ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }
        await SendAsync(new { role = "assistant", content = "" }, null);
        foreach (var piece in Pieces(answer)) { await SendAsync(new { content = piece }, null); await Task.Delay(20, ctx.RequestAborted); }
        await SendAsync(new { }, "stop");
        await ctx.Response.WriteAsync("data: [DONE]\n\n", ctx.RequestAborted);
    }

    private static readonly string[] Speakers = ["Интервьюер", "Кандидат", "ИИ", "Перевод", "Человек", "System"];

    /// <summary>Statistics of a history export (lines "Speaker: text"), counted from the text itself.</summary>
    public static object Statistics(string input)
    {
        var lines = input.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var sessions = lines.Count(l => l.StartsWith("Старт сессии:"));
        var turns = lines.Select(l => Speakers.FirstOrDefault(sp => l.StartsWith(sp + ":")) is { } sp ? (Speaker: sp, Text: l[(sp.Length + 1)..].Trim()) : default)
            .Where(t => t.Speaker is not null).ToList();
        var counts = Speakers.ToDictionary(sp => sp, sp => turns.Count(t => t.Speaker == sp));
        var questions = turns.Select((t, i) => (t, i)).Where(x => x.t.Speaker is "Интервьюер" or "Человек" && IsQuestion(x.t.Text)).ToList();
        var improvements = questions.Select(q => (q.t.Text,
                Answer: turns.Skip(q.i + 1).TakeWhile(t => t.Speaker is not ("Интервьюер" or "Человек")).FirstOrDefault(t => t.Speaker == "Кандидат").Text,
                Better: turns.Skip(q.i + 1).TakeWhile(t => t.Speaker is not ("Интервьюер" or "Человек")).FirstOrDefault(t => t.Speaker == "ИИ").Text))
            .ToList();
        var answered = improvements.Count(x => x.Answer is not null);
        var candidate = turns.Where(t => t.Speaker == "Кандидат").Select(t => WordRegex().Matches(t.Text).Count).ToList();
        var wordFreq = turns.SelectMany(t => WordRegex().Matches(t.Text).Select(m => m.Value.ToLowerInvariant())).Where(w => w.Length >= 5)
            .GroupBy(w => w).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(5).ToList();
        var candidateRepeats = turns.Where(t => t.Speaker == "Кандидат").SelectMany(t => WordRegex().Matches(t.Text).Select(m => m.Value.ToLowerInvariant()))
            .Where(w => w.Length >= 4).GroupBy(w => w).Where(g => g.Count() >= 3).OrderByDescending(g => g.Count()).Take(3).ToList();
        int? communication = questions.Count == 0 ? null : 100 * answered / questions.Count;
        int? technical = candidate.Count == 0 ? null : (int)Math.Min(100, candidate.Average() * 5);
        int? problem = candidate.Count == 0 ? null : 100 * candidate.Count(c => c >= 8) / candidate.Count;
        var known = new[] { communication, technical, problem }.OfType<int>().ToList();
        return new
        {
            summary = new
            {
                topics_overview = $"{sessions} session(s): {questions.Count} question(s), {answered} answered by the candidate; "
                                  + string.Join(", ", counts.Where(c => c.Value > 0).Select(c => $"{c.Key} {c.Value}")),
                key_topics = wordFreq.Select(g => g.Key).ToList(),
                candidate_level = new { score = known.Count == 0 ? (int?)null : (int)known.Average(), comment = $"Mean of {known.Count} measured score(s)." }
            },
            evaluation = new
            {
                communication = new { score = communication, comment = $"{answered} of {questions.Count} question(s) answered." },
                technical_skills = new { score = technical, comment = $"{(candidate.Count == 0 ? 0 : candidate.Average()):0.#} words per candidate answer." },
                problem_solving = new { score = problem, comment = $"{candidate.Count(c => c >= 8)} of {candidate.Count} answer(s) have 8 words or more." }
            },
            patterns = new
            {
                themes = wordFreq.Select(g => new { name = g.Key, score = 100 * g.Count() / wordFreq[0].Count(), comment = $"Said {g.Count()} time(s)." }).ToList(),
                recurring_patterns = candidateRepeats.Select(g => new { pattern = g.Key, type = "repetition", explanation = $"The candidate said \"{g.Key}\" {g.Count()} times." }).ToList(),
                key_insights = counts.Where(c => c.Value > 0).Select(c => $"{c.Key}: {c.Value} line(s)").ToList()
            },
            improvements = improvements.Select(x => new
            {
                question = x.Text, candidate_answer = x.Answer, better_answer = x.Better,
                comment = x.Answer is null ? "No answer from the candidate." : $"The answer has {WordRegex().Matches(x.Answer).Count} word(s)."
            }).ToList()
        };
    }

    [GeneratedRegex(@"[\p{L}\p{N}_]+")]
    private static partial Regex WordRegex();
}
