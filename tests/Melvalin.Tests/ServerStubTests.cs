// Tests of stubs/server, the stand-in for the Melvalin product's backend, started in-process on a
// free loopback port and driven through HttpClient / ClientWebSocket.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melvalin.ServerStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Melvalin.Tests;

public sealed class ServerStubTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private string _base = "";
    private readonly HttpClient _http = new();

    public async ValueTask InitializeAsync() => (_app, _base) = await StubServer.StartOnFreePortAsync();

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }

    private async Task<JsonObject> PostJson(string path, object body) =>
        (await (await _http.PostAsJsonAsync(_base + path, body)).Content.ReadFromJsonAsync<JsonObject>())!;

    private async Task<(string UserId, string Token)> Register(string email = "a@b.c")
    {
        var r = await PostJson("/api/auth/register", new { email, password = "abc123", confirmPassword = "abc123" });
        return ((string)r["userId"]!, (string)r["token"]!);
    }

    private HttpRequestMessage Authed(HttpMethod method, string path, string token, HttpContent? content = null)
    {
        var req = new HttpRequestMessage(method, _base + path) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    [Fact]
    public async Task SignIn_IssuesSignedJwtAndRejectsWrongPassword()
    {
        var (userId, _) = await Register();
        var bad = await PostJson("/api/auth/login", new { email = "a@b.c", password = "nope1" });
        Assert.False((bool)bad["success"]!);
        Assert.False(string.IsNullOrEmpty((string?)bad["message"]));

        var ok = await PostJson("/api/auth/login", new { email = "A@B.C", password = "abc123" });
        Assert.True((bool)ok["success"]!);
        var parts = ((string)ok["token"]!).Split('.');
        Assert.Equal(3, parts.Length);
        var payload = JsonNode.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]))!;
        Assert.Equal(userId, (string)payload["sub"]!);
        Assert.True((long)payload["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        Assert.True((bool)(await PostJson("/api/auth/forgot-password", new { email = "a@b.c" }))["success"]!);
        Assert.False((bool)(await PostJson("/api/auth/forgot-password", new { email = "x@y.z" }))["success"]!);
        Assert.False((bool)(await PostJson("/api/auth/register", new { email = "a@b.c", password = "abc123" }))["success"]!);
    }

    [Fact]
    public async Task Telemetry_AnswersAsTheClientExpects()
    {
        Assert.Equal("[UPDATE] User not found. Please sign in again.", await (await _http.PostAsJsonAsync(_base + "/doLogin", new { userId = "u" })).Content.ReadAsStringAsync());
        Assert.Equal("", await _http.GetStringAsync(_base + "/checkExpireRestore?userId=u"));
        foreach (var path in new[] { "/expireRestoreAgree", "/doLogout", "/api/client-error" })
            Assert.True((await _http.PostAsJsonAsync(_base + path, new { userId = "u" })).IsSuccessStatusCode, path);
    }

    [Fact]
    public async Task ModelsAndConfig_HaveTheFieldsTheClientReads()
    {
        var models = JsonNode.Parse(await _http.GetStringAsync(_base + "/ai-models/v4?userId=u&language=ru"))!.AsArray();
        Assert.True(models.Count >= 3);
        Assert.Contains(models, m => (bool)m!["supportsShots"]! && m["efforts"]!.AsArray().Count == 0);
        Assert.Contains(models, m => m!["efforts"]!.AsArray().Count > 1);
        var config = JsonNode.Parse(await _http.GetStringAsync(_base + "/api/config"))!;
        Assert.False(string.IsNullOrEmpty((string?)config["secretKey"]));
    }

    [Fact]
    public async Task TextAnswer_IsStreamedFromTheQuestion_AndNoqForAutomaticNonQuestions()
    {
        var body = new { userId = "u", text = "How does a HashMap resize?", aiModel = "CLAUDE_SONNET_4", aiModelEffort = "high", chatHistory = Array.Empty<object>() };
        using var resp = await _http.PostAsJsonAsync(_base + "/getAnswerStream2", body);
        Assert.True(resp.Headers.TransferEncodingChunked);
        Assert.StartsWith("text/plain", resp.Content.Headers.ContentType!.ToString());
        var text = await resp.Content.ReadAsStringAsync();
        Assert.Contains("How does a HashMap resize?", text);
        Assert.Contains("CLAUDE_SONNET_4", text);
        Assert.Contains("\"resize\"", text);

        var noq = await _http.PostAsJsonAsync(_base + "/getAnswerStream2", new { text = "ok then the weather was nice" });
        Assert.Equal("NOQ", await noq.Content.ReadAsStringAsync());
        var manual = await _http.PostAsJsonAsync(_base + "/getAnswerStreamByClipboardText", new { text = "int x = 1;", shotRequest = true });
        Assert.Contains("10 characters", await manual.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ScreenshotAnswer_CountsImagesAndReadsTheirPixelSize()
    {
        var png = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 2, 128, 0, 0, 1, 224 }.CopyTo(png, 0);
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0, 0xFF, 0xC0, 0, 11, 8, 0, 100, 0, 200, 1, 0, 0, 0 };
        using var form = new MultipartFormDataContent
        {
            { new StringContent("{\"text\":\"[SCREENSHOT_IMAGE]\",\"shotRequest\":true,\"shotAiModel\":\"GPT_4_1\"}", Encoding.UTF8, "application/json"), "requestDto" },
            { new ByteArrayContent(png), "screenshots", "screenshot_1.png" },
            { new ByteArrayContent(jpeg), "screenshots", "screenshot_2.png" },
        };
        var text = await (await _http.PostAsync(_base + "/getAnswerStreamByScreenShotWithImage", form)).Content.ReadAsStringAsync();
        Assert.Contains("2 image(s)", text);
        Assert.Contains("PNG 640×480", text);
        Assert.Contains("JPEG 200×100", text);
        Assert.Contains("GPT_4_1", text);
    }

    [Fact]
    public async Task TranslateAndCvSummary_AreComputedFromTheRequest()
    {
        var tr = await PostJson("/translateRecognizedText", new { userId = "u", text = "hello", template = new { recognizedPhrasesTranslationLanguage = "Русский" }, history = Array.Empty<string>() });
        Assert.Equal("(Русский) hello", (string)tr["answerText"]!);

        MultipartFormDataContent Cv() => new() { { new StringContent("en"), "language" }, { new ByteArrayContent("%PDF-1.4 cv"u8.ToArray()), "file", "me.pdf" } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.PostAsync(_base + "/cv/summary", Cv())).StatusCode);
        var (_, token) = await Register();
        var cv = JsonNode.Parse(await (await _http.SendAsync(Authed(HttpMethod.Post, "/cv/summary", token, Cv()))).Content.ReadAsStringAsync())!;
        Assert.Contains("me.pdf", (string)cv["answerText"]!);
        Assert.Contains("11 bytes", (string)cv["answerText"]!);
    }

    [Fact]
    public async Task ChatCompletions_StreamsSseComputedFromTheMessages()
    {
        var req = Authed(HttpMethod.Post, "/v1/chat/completions", "user-key", JsonContent.Create(new
        {
            model = "gpt-4o-mini", stream = true,
            messages = new object[] { new { role = "system", content = "Be brief" }, new { role = "user", content = "Why is the sky blue?" } }
        }));
        var lines = (await (await _http.SendAsync(req)).Content.ReadAsStringAsync()).Split('\n').Where(l => l.StartsWith("data: ")).ToList();
        Assert.Equal("data: [DONE]", lines[^1]);
        var text = string.Concat(lines.SkipLast(1).Select(l => (string?)JsonNode.Parse(l[6..])!["choices"]![0]!["delta"]!["content"]));
        Assert.Contains("Why is the sky blue?", text);
        Assert.Contains("gpt-4o-mini", text);
        Assert.Contains("Be brief", text);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.PostAsJsonAsync(_base + "/v1/chat/completions", new { model = "m" })).StatusCode);
    }

    [Fact]
    public async Task Templates_CrudAndImportWithNumericIds_401WithoutToken()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync(_base + "/api/account/templates")).StatusCode);
        var (_, token) = await Register();
        async Task<JsonNode> Send(HttpMethod m, string path, object? body = null) =>
            JsonNode.Parse(await (await _http.SendAsync(Authed(m, path, token, body is null ? null : JsonContent.Create(body)))).Content.ReadAsStringAsync())!;

        var created = await Send(HttpMethod.Post, "/api/account/templates", new { name = "Java", description = "d1", answerType = "SHORT" });
        var id = (long)created["id"]!;
        Assert.Equal("d2", (string)(await Send(HttpMethod.Put, $"/api/account/templates/{id}", new { name = "Java", description = "d2" }))["description"]!);
        var imported = (await Send(HttpMethod.Post, "/api/account/templates/import", new[] { new { name = "Java" }, new { name = "Go" } })).AsArray();
        Assert.Equal(new[] { "Java", "Go" }, imported.Select(t => (string)t!["name"]!));
        Assert.True((await _http.SendAsync(Authed(HttpMethod.Delete, $"/api/account/templates/{id}", token))).IsSuccessStatusCode);
        Assert.Equal("Go", (string)(await Send(HttpMethod.Get, "/api/account/templates")).AsArray().Single()!["name"]!);
    }

    private static string Decrypt(string cipher) =>
        (string)Type.GetType("Melvalin.Avalonia.Services.EncryptionUtils, melvalin", true)!.GetMethod("Decrypt")!.Invoke(null, [cipher])!;

    [Fact]
    public async Task Billing_IsUnpaidUntilTheTestPathGrants()
    {
        var (userId, _) = await Register();
        var encrypted = await _http.GetStringAsync(_base + $"/api/subscriptions/v2/{userId}");
        Assert.DoesNotContain("[", encrypted);
        Assert.Equal("[]", Decrypt(encrypted));
        Assert.Equal(0, (long)JsonNode.Parse(await _http.GetStringAsync(_base + $"/api/balance/{userId}"))!["balances"]!["MULTI_LANG"]!);
        Assert.NotEqual("succeeded", (string)JsonNode.Parse(await _http.GetStringAsync(_base + $"/api/payment/last-status?userId={userId}&secondsSinceStart=1"))!["status"]!);
        Assert.False((bool)(await PostJson("/api/payment/coupon", new { userId, coupon = "FREE" }))["success"]!);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await _http.PostAsync(_base + $"/billing/session/start?userId={userId}&sttModel=MULTI_LANG&domain=MELVALIN", null)).StatusCode);

        await _http.PostAsJsonAsync(_base + $"/test/billing/{userId}", new { subscriptionType = "COMPLEX", days = 10, balanceSeconds = 600 });
        var subs = JsonNode.Parse(Decrypt(await _http.GetStringAsync(_base + $"/api/subscriptions/v2/{userId}")))!.AsArray();
        Assert.Equal("COMPLEX", (string)subs.Single()!["subscriptionType"]!);
        Assert.True(DateTime.Parse((string)subs[0]!["endDate"]!) > DateTime.UtcNow.AddDays(9));
        Assert.True((await _http.PostAsync(_base + $"/billing/session/start?userId={userId}&sttModel=MULTI_LANG&domain=MELVALIN", null)).IsSuccessStatusCode);
        Assert.True((await _http.PostAsync(_base + $"/billing/session/end?userId={userId}&appMode=ASSISTANT&clientVersion=1&domain=MELVALIN", null)).IsSuccessStatusCode);
        Assert.Equal(60, (long)JsonNode.Parse(await _http.GetStringAsync(_base + $"/billing/last_history?userId={userId}&action=DEBIT&mode=ASSISTANT"))!["billingSeconds"]!);
        Assert.Equal(540, (long)JsonNode.Parse(await _http.GetStringAsync(_base + $"/api/balance/{userId}"))!["balances"]!["MULTI_LANG"]!);
    }

    private static byte[] Pcm(params (int Ms, bool Loud)[] parts)
    {
        var ms = new MemoryStream();
        foreach (var (len, loud) in parts)
            for (var i = 0; i < len * 16; i++)
            {
                var v = loud ? (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)) : (short)0;
                ms.WriteByte((byte)v);
                ms.WriteByte((byte)(v >> 8));
            }
        return ms.ToArray();
    }

    private static async Task<string> Receive(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        var r = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    private async Task<ClientWebSocket> ConnectStt(string userId, string extra = "")
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(_base.Replace("http://", "ws://") + $"/stt?userId={userId}&applicationMode=ASSISTANT&langMode=MULTI_LANG_STREAM{extra}"), default);
        return ws;
    }

    private static Task SendConfig(ClientWebSocket ws, object? payload = null) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { requestType = "CONFIG", payload = JsonSerializer.Serialize(payload ?? new { silenceMs = 600 }) }),
            WebSocketMessageType.Text, true, default);

    [Fact]
    public async Task SttWebSocket_NamesEachStretchOfSound_AndRefusesUnpaidUsers()
    {
        var (userId, _) = await Register();
        using (var unpaid = await ConnectStt(userId))
            Assert.Equal("[NO_SUBSCRIPTION]", await Receive(unpaid));
        await _http.PostAsJsonAsync(_base + $"/test/billing/{userId}", new { subscriptionType = "COMPLEX", balanceSeconds = 600 });

        using var a = await ConnectStt(userId);
        using var b = await ConnectStt(userId);
        foreach (var ws in new[] { a, b })
        {
            Assert.Equal("[CONNECTED]", await Receive(ws));
            await SendConfig(ws);
            Assert.Equal("raw", (string)JsonNode.Parse(await Receive(ws))!["audioProtocol"]!);
        }
        await b.SendAsync(Pcm((1000, false)), WebSocketMessageType.Binary, true, default);
        await a.SendAsync(Pcm((300, true), (200, false), (500, true), (900, false)), WebSocketMessageType.Binary, true, default);
        // A raw connection gets the phrase once, when it ends.
        var msg = await Receive(a);
        Assert.Contains("FINAL_REFINEMENT", msg);
        Assert.Equal("sound-300ms sound-500ms", (string)JsonNode.Parse(msg)!["alternatives"]![0]!);

        await b.SendAsync(Encoding.UTF8.GetBytes("{\"requestType\":\"FINISH_MANUAL_RECOGNIZE\",\"payload\":\"\"}"), WebSocketMessageType.Text, true, default);
        Assert.Equal("[START_RECOGNIZE]", await Receive(b)); // silence gave no text
        Assert.Equal("[NO_TEXT]", await Receive(b));
        await a.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", default);
        await b.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", default);
    }

    [Fact]
    public async Task SttWebSocket_SourcePcmFramesAreRecognizedPerSource()
    {
        var (userId, _) = await Register();
        await _http.PostAsJsonAsync(_base + $"/test/billing/{userId}", new { subscriptionType = "COMPLEX", balanceSeconds = 600 });
        using var ws = await ConnectStt(userId, "&audioProtocol=source-pcm-v1");
        Assert.Equal("[CONNECTED]", await Receive(ws));
        await SendConfig(ws, new { silenceMs = 600, translationLanguage = "en" });
        var confirmation = JsonNode.Parse(await Receive(ws))!;
        Assert.Equal("source-pcm-v1", (string)confirmation["audioProtocol"]!);
        Assert.True((bool)confirmation["translation"]!);
        await ws.SendAsync(new byte[] { 1, 1, 0, 0 }.Concat(Pcm((240, true), (140, false))).ToArray(), WebSocketMessageType.Binary, true, default);
        await ws.SendAsync(new byte[] { 1, 1, 1, 0 }, WebSocketMessageType.Binary, true, default); // phrase boundary
        string msg;
        while (!(msg = await Receive(ws)).Contains("FINAL_REFINEMENT")) { }
        Assert.Equal("MICROPHONE", (string)JsonNode.Parse(msg)!["source"]!);
        Assert.Equal("sound-240ms", (string)JsonNode.Parse(msg)!["alternatives"]![0]!);
        Assert.Equal("(en) sound-240ms", (string)JsonNode.Parse(msg)!["translation"]!);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", default);
    }

    [Fact]
    public async Task SttRest_RecognizesAnUploadedWav()
    {
        var pcm = Pcm((100, false), (400, true), (700, false));
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        using var form = new MultipartFormDataContent { { new ByteArrayContent(wav.ToArray()), "file", "audio.wav" }, { new StringContent("{}"), "template" } };
        var r = JsonNode.Parse(await (await _http.PostAsync(_base + "/stt/manual-recognize?userId=u", form)).Content.ReadAsStringAsync())!;
        Assert.Equal("sound-400ms", (string)r["text"]!);
    }

    [Fact]
    public async Task KnowledgeBase_KeepsUploadedFilesInMemory()
    {
        const string q = "?userId=u-9";
        Assert.Equal("NOT_FOUND", (string)JsonNode.Parse(await _http.GetStringAsync(_base + "/api/knowledge/status" + q))!["status"]!);
        using var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[123]), "file", "notes.pdf" } };
        Assert.True((await _http.PostAsync(_base + "/api/knowledge/upload" + q, form)).IsSuccessStatusCode);
        var files = JsonNode.Parse(await _http.GetStringAsync(_base + "/api/knowledge/files" + q))!;
        Assert.Equal(123, (long)files["totalSizeBytes"]!);
        var file = files["files"]!.AsArray().Single()!;
        Assert.Equal("notes.pdf", (string)file["filename"]!);
        Assert.Equal("FINISHED", (string)JsonNode.Parse(await _http.GetStringAsync(_base + "/api/knowledge/status" + q))!["status"]!);
        Assert.True((await _http.DeleteAsync(_base + $"/api/knowledge/files/{(long)file["id"]!}" + q)).IsSuccessStatusCode);
        Assert.Equal(0, (int)JsonNode.Parse(await _http.GetStringAsync(_base + "/api/knowledge/remaining" + q))!["remaining"]!);
    }

    [Fact]
    public async Task AccountServices_TelegramReportsUiIdUpdatesAndTicket()
    {
        var (userId, token) = await Register();
        Assert.False((bool)JsonNode.Parse(await _http.GetStringAsync(_base + $"/api/telegram?userId={userId}"))!["approved"]!);
        Assert.True((await _http.PostAsJsonAsync(_base + "/api/problem-report", new { userId, message = "It broke" })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsJsonAsync(_base + "/api/problem-report", new { userId, message = new string('x', 10_001) })).StatusCode);
        Assert.Equal("100001", (string)JsonNode.Parse(await _http.GetStringAsync(_base + $"/api/users/ui-id?userId={userId}"))!["uiUserId"]!);
        Assert.False(string.IsNullOrEmpty((string?)JsonNode.Parse(await (await _http.SendAsync(Authed(HttpMethod.Post, "/api/account/web-ticket", token))).Content.ReadAsStringAsync())!["ticket"]));

        const string updates = "/api/client-versions?version=1.2.3&domain=MELVALIN&os=WIN";
        Assert.False((bool)JsonNode.Parse(await _http.GetStringAsync(_base + updates))!["newVersionAvailable"]!);
        await _http.PostAsJsonAsync(_base + "/test/versions", new { versionId = "1.2.4", description = "Fixes" });
        await _http.PostAsJsonAsync(_base + "/test/versions", new { versionId = "1.0.0", description = "Old" });
        var newer = JsonNode.Parse(await _http.GetStringAsync(_base + updates))!;
        Assert.Equal("1.2.4", (string)newer["availableVersions"]!.AsArray().Single()!["versionId"]!);
    }

    [Fact]
    public async Task HistoryUploadAndStatistics_AreComputedFromThePostedData()
    {
        var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(archive.CreateEntry("history/s1.txt").Open()))
            entry.Write("Интервьюер: hi");
        var uuid = Guid.NewGuid().ToString("N");
        Assert.True((await _http.PostAsync(_base + $"/ephemeral/upload/{uuid}?lang=ru", new ByteArrayContent(zip.ToArray()))).IsSuccessStatusCode);
        Assert.Contains("Интервьюер: hi", await _http.GetStringAsync(_base + $"/sessions/view2?uuid={uuid}&lang=ru"));

        const string input = "Старт сессии: 10:00\nИнтервьюер: What is a closure in JavaScript?\nКандидат: A function that captures variables of its outer scope\n"
                             + "ИИ: A closure is a function bundled with its lexical environment\nИнтервьюер: Why use it?";
        var stats = (await PostJson("/api/session-history/statistics", new { userId = "u", language = "ru", input }))["statistics"]!;
        Assert.Contains("2 question(s), 1 answered", (string)stats["summary"]!["topics_overview"]!);
        Assert.Equal(50, (int)stats["evaluation"]!["communication"]!["score"]!);
        var first = stats["improvements"]![0]!;
        Assert.Equal("A closure is a function bundled with its lexical environment", (string)first["better_answer"]!);
        Assert.Null(stats["improvements"]![1]!["candidate_answer"]);
    }
}
