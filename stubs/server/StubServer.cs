// Stand-in for the Melvalin product's backend: an in-memory ASP.NET Core minimal API that serves the
// paths the client calls (shared/server-contract.md and stubs/server/CLIENT-PATHS.md). Sign-in,
// templates, billing and the small account services live here; answers are in Answers.cs and speech
// recognition in Stt.cs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Melvalin.ServerStub;

public sealed class StubUser(string id, string email, byte[] salt, byte[] hash, int number)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public byte[] Salt { get; } = salt;
    public byte[] Hash { get; } = hash;
    public int Number { get; } = number;
}

/// <summary>What the billing stand-in knows of one user; everything is unpaid until a test grants it.</summary>
public sealed class StubAccount
{
    /// <summary>One entry per subscription type: a new grant or a restore replaces the entry of its type.</summary>
    public List<(string Type, DateTime EndMoscow)> Subscriptions { get; } = new();
    public void SetSubscription(string type, DateTime endMoscow)
    {
        Subscriptions.RemoveAll(x => x.Type == type);
        Subscriptions.Add((type, endMoscow));
    }
    public Dictionary<string, long> Balances { get; } = new() { ["RU"] = 0, ["MULTI_LANG"] = 0, ["MULTI_LANG_STREAM"] = 0 };
    public long ShotBalance { get; set; }
    public string? PaymentStatus { get; set; }
    public bool PaysByCoupon { get; set; }
    public int KnowledgeRequests { get; set; }
    public (DateTime Start, string SttModel)? OpenBillingSession { get; set; }
    public (long Actual, long Billed) LastBilling { get; set; }
    public List<(long Id, string Name, byte[] Data)> KnowledgeFiles { get; } = new();
    public (string Name, bool Approved) Telegram { get; set; } = ("", false);
    /// <summary>End of the expired subscription whose restore offer the user has answered.</summary>
    public DateTime? RestoreAnsweredFor { get; set; }
}

public sealed class StubState
{
    public byte[] JwtKey { get; } = RandomNumberGenerator.GetBytes(32);
    public string SecretKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public ConcurrentDictionary<string, StubUser> UsersByEmail { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, StubUser> UsersById { get; } = new();
    public ConcurrentDictionary<string, StubAccount> Accounts { get; } = new();
    public ConcurrentDictionary<string, List<JsonObject>> Templates { get; } = new();
    public ConcurrentDictionary<string, byte[]> Uploads { get; } = new();
    public ConcurrentQueue<(string UserId, string Message)> Reports { get; } = new();
    public List<(string VersionId, string Description, bool Mandatory)> Versions { get; } = new();
    public ConcurrentDictionary<Guid, SttConnection> SttConnections { get; } = new();
    // Shared by every stand-in of the process, so ids stay unique when tests start one after another.
    private static long _nextId;
    public long NextId() => Interlocked.Increment(ref _nextId);
    /// <summary>Differs with each start, so that a user id kept from an earlier run names no account of this one.</summary>
    public string RunId { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
    /// <summary>Sign-in tickets of the site's pages (POST /api/account/web-ticket): ticket to user id.</summary>
    public ConcurrentDictionary<string, string> Tickets { get; } = new();
    public StubAccount Account(string userId) => Accounts.GetOrAdd(userId, _ => new StubAccount());

    public string IssueToken(string userId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = userId, iat = now, exp = now + 30 * 24 * 3600 }));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(head + "." + body)))}";
    }

    /// <summary>The user id of a token this server signed that has not expired, else null.</summary>
    public string? UserIdOf(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var sig = HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(sig, System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]))) return null;
            using var doc = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
            var sub = doc.RootElement.GetProperty("sub").GetString();
            return doc.RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                   && sub is not null && UsersById.ContainsKey(sub) ? sub : null;
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
        catch (KeyNotFoundException) { return null; }
    }

    public string? UserIdOf(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? UserIdOf(auth[7..].Trim()) : null;
    }

    private static string B64(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}

public sealed record AuthRequest(string? Email, string? Password);
public sealed record TestBilling(string? SubscriptionType, int? Days, long? BalanceSeconds, long? ShotBalance,
    string? PaymentStatus, int? KnowledgeRequests, bool? PaysByCoupon);
public sealed record TestVersion(string VersionId, string? Description, bool? Mandatory);
public sealed record LoginReport(string? UserId, string? AppVersion);
public sealed record RestoreChoice(string? UserId, bool OkClicked);

public static class StubServer
{
    /// <summary>Builds the stand-in; the arguments are the usual host arguments such as --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var s = new StubState();
        builder.Services.AddSingleton(s); // tests read what the stand-in stored (reports)
        var app = builder.Build();
        app.UseWebSockets();
        MapAccount(app, s);
        MapTemplatesAndBilling(app, s);
        MapServices(app, s);
        Answers.Map(app, s);
        Stt.Map(app, s);
        MapSite(app, s);
        return app;
    }

    /// <summary>Starts the stand-in on a free loopback port (for tests) and returns it with its origin.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartOnFreePortAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, url.TrimEnd('/'));
    }

    private static void MapAccount(WebApplication app, StubState s)
    {
        app.MapPost("/api/auth/register", (AuthRequest r) =>
        {
            var (user, message) = Register(s, r.Email, r.Password);
            return user is null ? Results.Json(new { success = false, message })
                : Results.Json(new { success = true, message, email = user.Email, userId = user.Id, token = s.IssueToken(user.Id) });
        });
        app.MapPost("/api/auth/login", (AuthRequest r) =>
        {
            if (!s.UsersByEmail.TryGetValue(r.Email?.Trim() ?? "", out var user)
                || !CryptographicOperations.FixedTimeEquals(user.Hash, Hash(r.Password ?? "", user.Salt)))
                return Results.Json(new { success = false, message = "Wrong e-mail or password.", errorMessage = "" });
            return Results.Json(new { success = true, userId = user.Id, email = user.Email, token = s.IssueToken(user.Id), message = "", errorMessage = "" });
        });
        app.MapPost("/api/auth/forgot-password", (AuthRequest r) => s.UsersByEmail.TryGetValue(r.Email?.Trim() ?? "", out var user)
            ? Results.Json(new { success = true, message = $"A password reset link was sent to {user.Email}." })
            : Results.Json(new { success = false, message = $"No account is registered for {r.Email}." }));

        // Telemetry: the client reads plain text from /doLogin and /checkExpireRestore.
        // A client older than a mandatory version (test path /test/versions) must update first.
        app.MapPost("/doLogin", (LoginReport r) =>
        {
            // A saved session of a user this server does not know is sent back to sign-in.
            if (r.UserId is null || !s.UsersById.ContainsKey(r.UserId))
                return Results.Text("[UPDATE] User not found. Please sign in again.");
            string? required;
            lock (s.Versions)
                required = Version.TryParse(r.AppVersion, out var cur)
                    ? s.Versions.Where(v => v.Mandatory && Version.TryParse(v.VersionId, out var mv) && mv > cur).Select(v => v.VersionId).MaxBy(Version.Parse)
                    : null;
            return Results.Text(required is null ? "OK" : $"[UPDATE] Version {required} is required: please install it to go on.");
        });
        // An account whose COMPLEX subscription has ended (and none is active) is offered a restore once.
        DateTime? RestorableEnd(string userId)
        {
            var a = s.Account(userId);
            var now = DateTime.UtcNow.AddHours(3);
            var ended = a.Subscriptions.Where(x => x.Type == "COMPLEX").Select(x => x.EndMoscow).DefaultIfEmpty().Max();
            return ended == default || ended > now || ended == a.RestoreAnsweredFor ? null : ended;
        }
        app.MapGet("/checkExpireRestore", (string userId) => Results.Text(RestorableEnd(userId) is { } end
            ? $"Your subscription ended on {end:dd.MM.yyyy}. Restore access for {RestoreDays} days?" : ""));
        app.MapPost("/expireRestoreAgree", (RestoreChoice c) =>
        {
            if (RestorableEnd(c.UserId ?? "") is not { } end)
                return Results.Ok(); // no offer is open: nothing to restore
            var a = s.Account(c.UserId!);
            a.RestoreAnsweredFor = end;
            if (c.OkClicked)
                a.SetSubscription("COMPLEX", DateTime.UtcNow.AddHours(3).AddDays(RestoreDays));
            return Results.Ok();
        });
        app.MapPost("/doLogout", () => Results.Text("OK"));
        // A crash report goes to the stand-in's log: its user, version and the first lines of its message (the client appends its log).
        app.MapPost("/api/client-error", (JsonObject body) =>
        {
            var lines = ((string?)body["message"] ?? "").Split('\n');
            Console.WriteLine($"[client-error] user {(string?)body["userId"]}, version {(string?)body["appVersion"]} ({(string?)body["source"]}), {lines.Length} line(s):\n  "
                + string.Join("\n  ", lines.Take(12).Select(l => l.TrimEnd())));
            return Results.Ok();
        });

        app.MapGet("/ai-models/v4", () => Results.Json(new object[]
        {
            new { aiModel = "GPT_4_1", description = "GPT-4.1", efforts = Array.Empty<string>(), maxTemplateSize = 4000, supportsShots = true,
                  artificialAnalysis = new { artificialAnalysisIntelligenceIndexMin = 40m, artificialAnalysisIntelligenceIndexMax = 47m, artificialAnalysisCodingIndexMin = 30m, artificialAnalysisCodingIndexMax = 36m } },
            new { aiModel = "O3_MINI", description = "o3-mini", efforts = new[] { "low", "medium", "high" }, maxTemplateSize = 2000, supportsShots = false, artificialAnalysis = (object?)null },
            new { aiModel = "CLAUDE_SONNET_4", description = "Claude Sonnet 4", efforts = new[] { "low", "high" }, maxTemplateSize = 8000, supportsShots = true, artificialAnalysis = (object?)null },
            new { aiModel = "GEMINI_2_5_FLASH", description = "Gemini 2.5 Flash", efforts = Array.Empty<string>(), maxTemplateSize = 0, supportsShots = true, artificialAnalysis = (object?)null },
        }));
    }

    private const int RestoreDays = 3;

    /// <summary>The sign-up rule of /api/auth/register and of the site's /register form: the user, or null and why not.</summary>
    private static (StubUser? User, string Message) Register(StubState s, string? email, string? password)
    {
        email = email?.Trim() ?? "";
        if (!email.Contains('@') || string.IsNullOrEmpty(password))
            return (null, "E-mail and password are required.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var number = s.UsersById.Count + 1;
        var user = new StubUser($"u-{s.RunId}-{s.NextId()}", email, salt, Hash(password, salt), number);
        if (!s.UsersByEmail.TryAdd(email, user))
            return (null, $"{email} is already registered.");
        s.UsersById[user.Id] = user;
        return (user, "Registered.");
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static void MapTemplatesAndBilling(WebApplication app, StubState s)
    {
        var templates = app.MapGroup("/api/account/templates").AddEndpointFilter(async (ctx, next) =>
            s.UserIdOf(ctx.HttpContext) is null ? Results.Json(new { message = "Session expired: sign in again." }, statusCode: 401) : await next(ctx));
        List<JsonObject> ListOf(HttpContext ctx) => s.Templates.GetOrAdd(s.UserIdOf(ctx)!, _ => new());
        JsonObject Store(List<JsonObject> list, JsonObject t, long id)
        {
            t["id"] = id;
            list.RemoveAll(x => (long?)x["id"] == id);
            list.Add(t);
            return t;
        }
        templates.MapGet("", (HttpContext ctx) => { var l = ListOf(ctx); lock (l) return Results.Json(l.ToList()); });
        templates.MapPost("/import", (HttpContext ctx, List<JsonObject> items) =>
        {
            var l = ListOf(ctx);
            lock (l)
            {
                // Local templates the account does not hold yet (by name) are added with new ids.
                foreach (var t in items.Where(t => !l.Any(x => (string?)x["name"] == (string?)t["name"])))
                    Store(l, t, s.NextId());
                return Results.Json(l.ToList());
            }
        });
        templates.MapPost("", (HttpContext ctx, JsonObject t) => { var l = ListOf(ctx); lock (l) return Results.Json(Store(l, t, s.NextId())); });
        templates.MapPut("/{id:long}", (HttpContext ctx, long id, JsonObject t) =>
        {
            var l = ListOf(ctx);
            lock (l)
                return l.Any(x => (long?)x["id"] == id) ? Results.Json(Store(l, t, id)) : Results.Json(new { message = $"Template {id} not found." }, statusCode: 404);
        });
        templates.MapDelete("/{id:long}", (HttpContext ctx, long id) =>
        {
            var l = ListOf(ctx);
            lock (l)
                return l.RemoveAll(x => (long?)x["id"] == id) > 0 ? Results.NoContent() : Results.Json(new { message = $"Template {id} not found." }, statusCode: 404);
        });

        app.MapGet("/api/subscriptions/v2/{userId}", (string userId) =>
        {
            var a = s.Account(userId);
            var list = a.Subscriptions.Select(x => new { subscriptionType = x.Type, endDate = x.EndMoscow.ToString("yyyy-MM-ddTHH:mm:ss"), autoRenewalEnabled = false });
            return Results.Text(SubscriptionCipher.Encrypt(JsonSerializer.Serialize(list)));
        });
        app.MapPost("/billing/session/start", (string userId, string sttModel) =>
        {
            var a = s.Account(userId);
            if (a.Balances.GetValueOrDefault(sttModel) <= 0)
                return Results.Json(new { message = $"No {sttModel} balance left." }, statusCode: 402);
            a.OpenBillingSession = (DateTime.UtcNow, sttModel);
            return Results.Ok();
        });
        app.MapPost("/billing/session/end", (string userId) =>
        {
            var a = s.Account(userId);
            if (a.OpenBillingSession is not { } open)
                return Results.Json(new { message = "No billing session is open." }, statusCode: 409);
            var actual = (long)Math.Ceiling((DateTime.UtcNow - open.Start).TotalSeconds);
            var billed = (actual + 59) / 60 * 60; // billed by started minute
            a.Balances[open.SttModel] -= billed;
            a.LastBilling = (actual, billed);
            a.OpenBillingSession = null;
            return Results.Ok();
        });
        app.MapGet("/billing/last_history", (string userId) =>
            Results.Json(new { actualSeconds = s.Account(userId).LastBilling.Actual, billingSeconds = s.Account(userId).LastBilling.Billed }));
        app.MapGet("/api/balance/{userId}", (string userId) =>
        {
            var a = s.Account(userId);
            return Results.Json(new { balances = a.Balances, audioBalanceLimited = true, shotBalance = a.ShotBalance, shotBalanceLimited = true });
        });

        // Test-only: the app never calls these. They are the only way to grant anything.
        app.MapPost("/test/billing/{userId}", (string userId, TestBilling t) =>
        {
            var a = s.Account(userId);
            if (t.SubscriptionType is { } type)
                a.SetSubscription(type, DateTime.UtcNow.AddHours(3).AddDays(t.Days ?? 30));
            if (t.BalanceSeconds is { } secs)
                foreach (var k in a.Balances.Keys.ToList()) a.Balances[k] = secs;
            if (t.ShotBalance is { } shots) a.ShotBalance = shots;
            if (t.PaymentStatus is { } status) a.PaymentStatus = status;
            if (t.KnowledgeRequests is { } kr) a.KnowledgeRequests = kr;
            if (t.PaysByCoupon is { } byCoupon) a.PaysByCoupon = byCoupon;
            return Results.Ok();
        });
        // Test-only: the user confirms the linked Telegram name by writing to the bot.
        app.MapPost("/test/telegram/{userId}", (string userId) =>
        {
            var a = s.Account(userId);
            if (a.Telegram.Name.Length == 0) return Results.Json(new { message = "No Telegram name is linked." }, statusCode: 409);
            a.Telegram = (a.Telegram.Name, true);
            return Results.Ok();
        });
        app.MapPost("/test/versions", (TestVersion v) => { lock (s.Versions) s.Versions.Add((v.VersionId, v.Description ?? "", v.Mandatory ?? false)); return Results.Ok(); });
    }

    private static void MapServices(WebApplication app, StubState s)
    {
        app.MapGet("/api/config", () => Results.Json(new
        {
            secretKey = s.SecretKey, historySize = 20, screenShotHistorySize = 4, combinedSttPreRollMs = 300,
            questionInputMaxLength = 4000, maxShotsPerRequest = 5,
            historySizes = new Dictionary<string, int> { ["MULTI_LANG_STREAM"] = 20 },
            screenShotHistorySizes = new Dictionary<string, int> { ["MULTI_LANG_STREAM"] = 4 }
        }));

        // Coupons come only from the real billing, so every coupon is unknown here.
        app.MapGet("/api/payment/type", (string userId) => Results.Json(new { coupon = s.Account(userId).PaysByCoupon, message = (string?)null }));
        app.MapPost("/api/payment/coupon", (JsonObject b) => Results.Json(new { success = false, message = $"Unknown coupon {(string?)b["coupon"]}." }));
        app.MapGet("/api/payment/link", (HttpContext ctx, string userId, string? lang) =>
        {
            s.Account(userId).PaymentStatus ??= "pending";
            return Results.Json(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/pay?userId={Uri.EscapeDataString(userId)}&lang={lang}" });
        });
        app.MapGet("/pay", (string userId) => Results.Content(
            $"<html><body><p>Payment page of the backend stand-in for {System.Net.WebUtility.HtmlEncode(userId)}: no payment can be made here.</p></body></html>", "text/html"));
        app.MapGet("/api/payment/last-status", (string userId) => Results.Json(new { status = s.Account(userId).PaymentStatus ?? "canceled" }));

        app.MapGet("/api/knowledge/remaining", (string userId) => Results.Json(new { remaining = s.Account(userId).KnowledgeRequests }));
        app.MapGet("/api/knowledge/status", (string userId) =>
        {
            var files = s.Account(userId).KnowledgeFiles;
            lock (files)
                return Results.Json(new { success = true, status = files.Count == 0 ? "NOT_FOUND" : "FINISHED", dataSizeBytes = files.Sum(f => (long)f.Data.Length) });
        });
        app.MapGet("/api/knowledge/files", (string userId) =>
        {
            var files = s.Account(userId).KnowledgeFiles;
            lock (files)
                return Results.Json(new
                {
                    success = true,
                    files = files.Select(f => new { id = f.Id, filename = f.Name, dataSizeBytes = (long)f.Data.Length }),
                    totalSizeBytes = files.Sum(f => (long)f.Data.Length),
                    maxSizeBytes = KnowledgeMaxBytes
                });
        });
        app.MapPost("/api/knowledge/upload", async (HttpRequest req, string userId) =>
        {
            var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files.GetFile("file") : null;
            if (file is null) return Results.Json(new { success = false, message = "A multipart part named 'file' is required." }, statusCode: 400);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var files = s.Account(userId).KnowledgeFiles;
            lock (files)
            {
                if (files.Sum(f => (long)f.Data.Length) + ms.Length > KnowledgeMaxBytes)
                    return Results.Json(new { success = false, message = $"The knowledge base is limited to {KnowledgeMaxBytes} bytes." }, statusCode: 413);
                var id = s.NextId();
                files.Add((id, file.FileName, ms.ToArray()));
                return Results.Json(new { success = true, id });
            }
        });
        app.MapDelete("/api/knowledge/files/{fileId:long}", (string userId, long fileId) =>
        {
            var files = s.Account(userId).KnowledgeFiles;
            lock (files)
                return files.RemoveAll(f => f.Id == fileId) > 0 ? Results.Json(new { success = true })
                    : Results.Json(new { success = false, message = $"File {fileId} not found." }, statusCode: 404);
        });

        app.MapGet("/api/telegram", (string userId) => Results.Json(new { telegram = s.Account(userId).Telegram.Name, approved = s.Account(userId).Telegram.Approved }));
        app.MapPost("/api/telegram", (TelegramLink link) => { s.Account(link.UserId).Telegram = (link.Telegram ?? "", false); return Results.Ok(); });
        app.MapPost("/api/problem-report", (JsonObject body) =>
        {
            var message = (string?)body["message"] ?? "";
            if (message.Length is 0 or > 10_000) return Results.Json(new { message = "A report holds 1 to 10000 characters." }, statusCode: 400);
            s.Reports.Enqueue(((string?)body["userId"] ?? "", message));
            var lines = message.Split('\n');
            Console.WriteLine($"[problem-report] user {(string?)body["userId"]}, {lines.Length} line(s):\n  " + string.Join("\n  ", lines.Select(l => l.TrimEnd())));
            return Results.Json(new { success = true, id = s.Reports.Count });
        });
        app.MapGet("/api/client-versions", (string? version) =>
        {
            List<(string VersionId, string Description, bool Mandatory)> newer;
            lock (s.Versions)
                newer = s.Versions.Where(v => !Version.TryParse(version, out var cur) || !Version.TryParse(v.VersionId, out var nv) || nv > cur).ToList();
            return Results.Json(new { newVersionAvailable = newer.Count > 0, availableVersions = newer.Select(v => new { versionId = v.VersionId, description = v.Description }) });
        });
        app.MapGet("/api/users/ui-id", (string userId) => s.UsersById.TryGetValue(userId, out var u)
            ? Results.Json(new { uiUserId = (100000 + u.Number).ToString() })
            : Results.Json(new { message = $"User {userId} not found." }, statusCode: 404));
        app.MapPost("/api/account/web-ticket", (HttpContext ctx) =>
        {
            if (s.UserIdOf(ctx) is not { } userId) return Results.Json(new { message = "Session expired: sign in again." }, statusCode: 401);
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            s.Tickets[ticket] = userId; // the site's /lk pages show this user's account
            return Results.Json(new { ticket });
        });

        app.MapPost("/ephemeral/upload/{uuid}", async (HttpRequest req, string uuid) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            s.Uploads[uuid] = ms.ToArray();
            return Results.Ok();
        });
        app.MapGet("/sessions/view2", (string uuid) =>
        {
            if (!s.Uploads.TryGetValue(uuid, out var zip)) return Results.NotFound();
            using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
            var html = new StringBuilder("<html><body><h1>Shared session history (backend stand-in)</h1>");
            foreach (var e in archive.Entries.Where(e => e.Length > 0))
            {
                using var reader = new StreamReader(e.Open());
                html.Append($"<h2>{System.Net.WebUtility.HtmlEncode(e.FullName)}</h2><pre>{System.Net.WebUtility.HtmlEncode(reader.ReadToEnd())}</pre>");
            }
            return Results.Content(html.Append("</body></html>").ToString(), "text/html; charset=utf-8");
        });
    }

    private const long KnowledgeMaxBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The site's pages that the app opens on the backend's host (Const.SITE_SERVER_URI is the REST origin):
    /// plain HTML computed from the request and the stand-in's state.
    /// </summary>
    private static void MapSite(WebApplication app, StubState s)
    {
        static string? E(string? text) => System.Net.WebUtility.HtmlEncode(text);
        static IResult Page(string title, string body, int status = 200) => Results.Content(
            $"<html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body><h1>{E(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", null, status);

        // Sign up (LoginWindow): the same rule as /api/auth/register.
        const string SignUp = "Sign up (backend stand-in)", SignUpForm = "<form method=\"post\" action=\"/register\"><p>E-mail <input name=\"email\" type=\"email\"></p>"
            + "<p>Password <input name=\"password\" type=\"password\"></p><p><button>Sign up</button></p></form>";
        app.MapGet("/register", () => Page(SignUp, SignUpForm));
        app.MapPost("/register", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var (user, message) = Register(s, form["email"], form["password"]);
            return user is null ? Page(SignUp, $"<p>{E(message)}</p>{SignUpForm}", 400) : Page(SignUp, $"<p>{E(user.Email)} is registered: sign in with it in the app.</p>");
        });

        // Personal account and knowledge base (AuthenticatedWebLinkService): the account of the ticket the app added.
        StubUser? Holder(string? ticket) => ticket is not null && s.Tickets.TryGetValue(ticket, out var id) && s.UsersById.TryGetValue(id, out var u) ? u : null;
        const string NoTicket = "<p>No valid sign-in ticket: open this page from the app, which adds one.</p>";
        app.MapGet("/lk", (string? ticket) =>
        {
            if (Holder(ticket) is not { } user) return Page("Personal account", NoTicket, 401);
            var subscriptions = s.Account(user.Id).Subscriptions.Select(x => $"{x.Type} until {x.EndMoscow:dd.MM.yyyy HH:mm} (Moscow time)").ToList();
            return Page("Personal account (backend stand-in)",
                $"<p>E-mail: {E(user.Email)}</p><p>Subscription: {E(subscriptions.Count == 0 ? "none" : string.Join(", ", subscriptions))}</p>");
        });
        app.MapGet("/lk/settings/knowledge", (string? ticket) =>
        {
            if (Holder(ticket) is not { } user) return Page("Knowledge base", NoTicket, 401);
            var a = s.Account(user.Id);
            string files;
            lock (a.KnowledgeFiles)
                files = string.Concat(a.KnowledgeFiles.Select(f => $"<li>{E(f.Name)} ({f.Data.Length} bytes)</li>"));
            return Page("Knowledge base (backend stand-in)", $"<p>Account: {E(user.Email)}</p><ul>{(files.Length == 0 ? "<li>no files</li>" : files)}</ul>"
                + $"<p>Remaining requests: {a.KnowledgeRequests}</p><form method=\"post\" enctype=\"multipart/form-data\" action=\"/api/knowledge/upload?userId={Uri.EscapeDataString(user.Id)}\">"
                + "<input type=\"file\" name=\"file\"> <button>Upload</button></form>");
        });

        // Help (/instructions, the intro window's /{lang}/instructions) and Tutorials: Russian unless another language is asked for.
        static bool Russian(string? lang) => string.IsNullOrEmpty(lang) || lang.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        static IResult Instructions(string? lang) => Russian(lang)
            ? Page("Инструкция", "<p>Страница заглушки бэкенда: она стоит на месте инструкции сайта к приложению.</p>")
            : Page("Instructions", "<p>A page of the backend stand-in: it stands in for the site's instructions for the app.</p>");
        app.MapGet("/instructions", (string? lang) => Instructions(lang));
        app.MapGet("/{lang}/instructions", (string lang) => Instructions(lang));
        app.MapGet("/tutorials", (string? lang) => Russian(lang)
            ? Page("Видеоуроки", "<p>Страница заглушки бэкенда: она стоит на месте видеоуроков сайта по приложению.</p>")
            : Page("Tutorials", "<p>A page of the backend stand-in: it stands in for the site's video tutorials on the app.</p>"));
    }
}

/// <summary>
/// The subscription reply cipher that the client's EncryptionUtils.Decrypt undoes: AES-256-CBC, PKCS7,
/// key = SHA-256 of "Melvalin.Subscriptions", body = Base64 of (16-byte random IV + ciphertext).
/// </summary>
public static class SubscriptionCipher
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Melvalin.Subscriptions"));

    public static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv)]);
    }
}

public sealed record TelegramLink(string UserId, string? Telegram);
