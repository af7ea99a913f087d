using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Melvalin.ServerStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Melvalin.Tests.TestAppBuilder))]
// One headless application for all tests: rebuilding it for each test (Avalonia 12's default) races
// with the last test's render loop and fails whichever test comes next.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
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

    /// <summary>
    /// Registers an account and keeps it as the signed-in user, as the sign-in window does.
    /// </summary>
    internal static async Task<RegisterResponse> SignUpAsync(string email)
    {
        var registered = await new AuthApiService().RegisterAsync(email, "secret1", "secret1");
        Assert.True(registered.Success, registered.Message);
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = registered.UserId, Email = email, Token = registered.Token });
        AppState.UserId = registered.UserId;
        return registered;
    }

    /// <summary>The default grant with ten shots as well.</summary>
    internal static readonly object WithShots = new { subscriptionType = "COMPLEX", days = 30, balanceSeconds = 600, shotBalance = 10 };

    /// <summary>Grants billing through the stand-in's test-only path (a 30-day subscription and 10 minutes by default).</summary>
    internal async Task GrantAsync(string userId, object? billing = null) =>
        (await Http.PostAsJsonAsync($"{Url}/test/billing/{userId}", billing ?? new { subscriptionType = "COMPLEX", days = 30, balanceSeconds = 600 }))
        .EnsureSuccessStatusCode();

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

internal static class TestUi
{
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls the condition every delay, running the UI thread's queued jobs in between, until it
    /// holds or the tries run out; returns whether it held. It is asked once per pass: a condition
    /// such as a video picture read back from its bitmap may answer otherwise when asked again.
    /// </summary>
    internal static async Task<bool> WaitForAsync(Func<bool> condition, int tries = 100, int delayMs = 100)
    {
        for (var waited = 0; !condition(); waited++)
        {
            if (waited == tries)
                return false;
            await Task.Delay(delayMs);
            Dispatcher.UIThread.RunJobs();
        }
        return true;
    }

    /// <summary>As WaitForAsync, and the condition must then hold.</summary>
    internal static async Task UntilAsync(Func<bool> condition, int tries = 100) => Assert.True(await WaitForAsync(condition, tries));

    /// <summary>The window's platform reports the client size, as the X server does once a window shown again is mapped.</summary>
    internal static void ReportPlatformResize(Window window, Size clientSize) =>
        ((Action<Size, WindowResizeReason>)typeof(global::Avalonia.Platform.ITopLevelImpl)
            .GetProperty("Resized", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(window.PlatformImpl)!)(clientSize, WindowResizeReason.Unspecified);

    /// <summary>The dialog of the type that the owner shows, once it is visible.</summary>
    internal static async Task<T> DialogOfAsync<T>(Window owner) where T : Window
    {
        await UntilAsync(() => owner.OwnedWindows.OfType<T>().Any(window => window.IsVisible));
        return owner.OwnedWindows.OfType<T>().First(window => window.IsVisible);
    }

    /// <summary>The text of the chat's messages, or of the shown ones only.</summary>
    internal static string Chat(MainWindow window, bool shownOnly = false) => string.Join(" ", window.FindControl<StackPanel>("MessagesPanel")!
        .Children.Where(child => !shownOnly || child.IsVisible).Select(TextOf));

    /// <summary>
    /// The shown text below a control: a text block's text, or the raw text that a block with
    /// links keeps in its Tag, or its runs.
    /// </summary>
    internal static string TextOf(Visual root) => string.Join(" ", root.GetVisualDescendants().OfType<TextBlock>()
        .Select(block => block.Text is { Length: > 0 } text ? text : block.Tag as string ?? InlinesText(block.Inlines ?? [])));

    internal static string InlinesText(IEnumerable<Inline> inlines) => string.Concat(inlines.Select(inline => inline switch
    {
        Run run => run.Text,
        Span span => InlinesText(span.Inlines),
        _ => " "
    }));

    /// <summary>
    /// A stand-in for the desktop's opener (xdg-open) in a folder of its own: it writes the address
    /// it is given to the file Opened. Put the folder first on PATH to use it.
    /// </summary>
    internal static (string Folder, string Opened) RecordingOpener()
    {
        var folder = Directory.CreateTempSubdirectory("melvalin-opener").FullName;
        var opened = Path.Combine(folder, "opened.txt");
        var opener = Path.Combine(folder, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > \"{opened}\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (folder, opened);
    }

    /// <summary>
    /// Opens the main window after the given settings are saved; the returned action puts the
    /// settings file back.
    /// </summary>
    internal static (MainWindow Window, Action Restore) OpenMainWindow(Action<JsonConfigStore> settings)
    {
        var restore = KeepConfig();
        var config = JsonConfigStore.Load();
        settings(config);
        config.Save();
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        return (window, restore);
    }

    /// <summary>config.json as it was before a test, put back when it ends.</summary>
    internal static Action KeepConfig()
    {
        var path = JsonConfigStore.ConfigPath;
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        return () =>
        {
            if (before is null) File.Delete(path);
            else File.WriteAllText(path, before);
            AppState.Config = JsonConfigStore.Load();
            AppState.ReloadRuntimeConfig(true);
            ApplicationThemeService.ApplyFromConfig(AppState.Config);
        };
    }
}
