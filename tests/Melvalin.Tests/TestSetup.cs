using Avalonia;
using Avalonia.Headless;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Services;
using Melvalin.ServerStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Melvalin.Tests.TestAppBuilder))]
// The app keeps its settings, user and session in process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvalin.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Starts the backend stand-in on a free loopback port and points the app's settings at it, as a
/// user does with ApiWithUserData in config.json.
/// </summary>
public sealed class Backend : IAsyncDisposable
{
    private Backend(WebApplication app, string url)
    {
        App = app;
        Url = url;
    }

    public WebApplication App { get; }
    public string Url { get; }
    public HttpClient Http { get; } = new();

    public static async Task<Backend> StartAsync()
    {
        var (app, url) = await StubServer.StartOnFreePortAsync();
        AppState.Config.SetString("ApiWithUserData", url);
        ServerUriManager.BeginStartupProbe(url);
        ServerUriManager.CompleteStartupProbe(url);
        return new Backend(app, url);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.DisposeAsync();
    }
}

internal static class TestEnvironment
{
    /// <summary>
    /// Forgets the chosen audio devices, which name the WAV files of an earlier test's folder, so
    /// the first device of each direction is taken.
    /// </summary>
    internal static void ForgetAudioDevices(JsonConfigStore config)
    {
        foreach (var key in new[] { "SpeakerSource", "SpeakerSourceName", "MicrophoneSource", "MicrophoneSourceName" })
            config.SetString(key, "");
    }

    /// <summary>
    /// User data (signed-in user, notes, history) goes to a fresh folder, not the real profile.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void IsolateUserData()
    {
        var folder = Path.Combine(Path.GetTempPath(), "melvalin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("HOME", folder);
    }
}
