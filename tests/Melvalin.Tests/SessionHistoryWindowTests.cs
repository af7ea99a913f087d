/*
 * Drives the session history through the program's own windows and through its transfer, export
 * and deletion services. SaveSession writes a three-entry session for a given company, with an
 * optional screenshot entry, into the default local history on one fixed day. Because every test
 * shares that default history, the tests give each company a different name and find their own
 * sessions by it. UI tests open the history from the sessions page of Settings and work in the
 * window. The plain tests call the archive, export and deletion code directly, and import into
 * fresh temporary folders so that they read back only what they imported.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class SessionHistoryWindowTests
{
    /// <summary>
    /// Every saved session lands on this one day. The Doc export builds its range from it and the
    /// import tests compare the read-back date to it.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 4, 7);

    /// <summary>Saves one session to the local history the program reads.</summary>
    private static void SaveSession(string company, string question, string? screenshot = null)
    {
        // The candidate's answer is the same for every question, so the statistics test can expect
        // it as the answer to whatever question it saves.
        var entries = new List<SessionHistoryEntry>
        {
            new(SessionHistorySpeaker.Interviewer, question, null, new DateTime(2026, 4, 7, 14, 1, 0)),
            new(SessionHistorySpeaker.Candidate, "I take the locks in one fixed order.", null, new DateTime(2026, 4, 7, 14, 1, 3)),
            new(SessionHistorySpeaker.Ai, "Use a lock order and keep the critical section short.", null, new DateTime(2026, 4, 7, 14, 1, 4))
        };
        // A screenshot is stored as a Human entry with empty text and the image path. The archive
        // test later picks it out through IsScreenshot.
        if (screenshot is not null)
            entries.Add(new(SessionHistorySpeaker.Human, "", screenshot, new DateTime(2026, 4, 7, 14, 2, 0)));
        // No folder is passed, so the session goes into the program's own history. Every test in
        // this class shares that history.
        LocalSessionHistoryStore.Save(Day, Guid.NewGuid(), new SessionHistorySession(
            "2026-04-07 14:00:00", "2026-04-07 14:30:00", entries, company));
    }

    /// <summary>A small PNG in the folder where the program keeps its screenshots.</summary>
    private static string StoreScreenshot()
    {
        Directory.CreateDirectory(ScreenshotFileStore.DirectoryPath);
        // The name is unique on each call, so tests that store screenshots do not overwrite one
        // another's file.
        var path = Path.Combine(ScreenshotFileStore.DirectoryPath, $"screenshot_{Guid.NewGuid():N}.png");
        using var bitmap = new SkiaSharp.SKBitmap(40, 20);
        // The 40 by 20 fill gives the Doc test known picture dimensions to look for (picw40,
        // pich20).
        bitmap.Erase(SkiaSharp.SKColors.OrangeRed);
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    /// <summary>
    /// Picks the calling test's sessions out of the shared default history by their exact company
    /// name.
    /// </summary>
    private static SessionHistorySessionReference[] SavedSessionsOf(string company) =>
        ReadHistory().Sessions.Where(reference => reference.Session.SessionName == company).ToArray();

    private static MemoryStream ExportArchive(IEnumerable<SessionHistorySessionReference> sessions)
    {
        var archive = new MemoryStream();
        // The test expects Export to return 0. The stream is then rewound so that Import reads the
        // archive from its first byte.
        Assert.Equal(0, SessionHistoryTransferArchive.Export(archive, sessions));
        archive.Position = 0;
        return archive;
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // Polls up to 100 times, 100 ms apart, which is about ten seconds. It then probes once
        // more and throws TimeoutException naming the type if the result is still null. This
        // method hides the imported TestUi helper of the same name, which is why the deletion test
        // calls TestUi.WaitForAsync by its full name for a bool condition.
        for (var waited = 0; waited < 100 && probe() is null; waited++)
            await Task.Delay(100);
        return probe() ?? throw new TimeoutException(typeof(T).Name);
    }

    /// <summary>The button of the given (Russian) text on Settings' sessions page, which the user opens first.</summary>
    private static Button SessionsPageButton(SettingsWindow settings, string russian)
    {
        // Selects the sessions page through the navigation button tagged ShareSessions. The page's
        // buttons are then matched by their translated caption, so the lookup works in whichever
        // UI language is active.
        Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => button.Tag is "ShareSessions"));
        return ((Control)settings.FindControl<ContentControl>("ContentHost")!.Content!).GetLogicalDescendants().OfType<Button>()
            .Single(button => Equals(button.Content, TranslationManager.TranslateUiText(russian)));
    }

    /// <summary>Opens the history from Settings, as the user does, and selects the company.</summary>
    private static async Task<SessionHistoryWindow> OpenFromSettingsAsync(string company)
    {
        SessionHistoryWindow? opened = null;
        // The handler is registered before Settings opens, so the WindowOpened event of the
        // history window is not missed. Disposing the subscription when the method ends stops it
        // from catching later windows.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<SessionHistoryWindow>((window, _) => opened = window);
        var settings = new SettingsWindow();
        settings.Show();
        Click(SessionsPageButton(settings, "Открыть историю"));
        var history = await WaitForAsync(() => opened);
        // Closing the history window also closes the Settings window behind it, so each test only
        // needs to close the history.
        history.Closed += (_, _) => settings.Close();
        // Company buttons carry the company name as their Tag. Single fails if no button, or more
        // than one, carries that name.
        Click(history.FindControl<StackPanel>("CompaniesPanel")!.Children.OfType<Button>().Single(button => button.Tag as string == company));
        return history;
    }

    private static SessionHistoryDocument ReadHistory(string? directory = null) =>
        SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles(directory)).GetAwaiter().GetResult();

    [AvaloniaFact]
    public async Task Settings_OpensTheHistoryWindowListingASavedSession()
    {
        SaveSession("Globex", "How do you avoid a deadlock?");
        var history = await OpenFromSettingsAsync("Globex");

        var list = history.FindControl<SessionHistorySessionListView>("SessionListView")!;
        // The session time is matched on its hour and minute alone, whatever else the list puts
        // around it.
        Assert.Contains(list.DisplayedSessionTimes, time => time.Contains("14:00"));
        Assert.Equal("2026-04-07", history.FindControl<TextBlock>("SelectedDateText")!.Text);
        // Joins the text of every block in the history panel, so the Russian speaker label is
        // found wherever the entry renders it.
        Assert.Contains("Интервьюер", string.Join(" ", history.FindControl<StackPanel>("HistoryPanel")!
            .GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text)));
        history.Close();
    }

    [AvaloniaFact]
    public async Task Settings_SendsTheSavedHistoryAndHandsItsPageToTheOpener()
    {
        await using var backend = await Backend.StartAsync();
        SaveSession("Oscorp", "What is a closure?");
        // The folder returned first is put at the front of PATH. The file returned second is then
        // expected to hold the page that the program opened.
        var (bin, opened) = RecordingOpener();
        var path = Environment.GetEnvironmentVariable("PATH");
        // The colon separator makes this a Unix-style PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        var settings = new SettingsWindow();
        settings.Show();
        try
        {
            Click(SessionsPageButton(settings, "Отправить историю"));
            await UntilAsync(() => File.Exists(opened) && File.ReadAllText(opened).Trim().Length > 0);

            var page = File.ReadAllText(opened).Trim();
            // The link must point at the local backend's view page for the sent sessions. Fetching
            // that page then checks that the server stored the question.
            Assert.StartsWith(backend.Url + "/sessions/view2?uuid=", page);
            // The page shows the sent sessions.
            Assert.Contains("Интервьюер: What is a closure?", await backend.Http.GetStringAsync(page));
        }
        finally
        {
            // PATH is put back even when an assertion fails, so later tests do not find the
            // recording folder first.
            Environment.SetEnvironmentVariable("PATH", path);
            settings.Close();
        }
    }

    [AvaloniaFact]
    public async Task DeleteAll_ConfirmedInTheWindowRemovesTheSavedSessions()
    {
        SaveSession("Initech", "What is a race condition?");
        var history = await OpenFromSettingsAsync("Initech");
        MessageDialogWindow? confirmation = null;
        // Subscribed before the delete click, so the open event of the confirmation dialog is
        // caught.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<MessageDialogWindow>((window, _) => confirmation = window);

        Click(history.FindControl<Button>("DeleteHistoryButton")!);
        Click((await WaitForAsync(() => confirmation)).FindControl<Button>("OkButton")!);
        var list = history.FindControl<SessionHistorySessionListView>("SessionListView")!;
        // Deletion completes after the click returns. The list is polled until it is empty before
        // the files and the button state are checked.
        await TestUi.WaitForAsync(() => list.ItemCount == 0);

        Assert.Equal(0, list.ItemCount);
        // Deleting everything removes every file in the shared default history, not only this
        // test's session.
        Assert.Empty(LocalSessionHistoryStore.FindFiles());
        // With no sessions left, the window disables its delete button.
        Assert.False(history.FindControl<Button>("DeleteHistoryButton")!.IsEnabled);
        history.Close();
    }

    [AvaloniaFact]
    public async Task Export_ACompanyUntickedInTheDialogLeavesOutItsSessionsOfEveryLetterCase()
    {
        SaveSession("Massive Dynamic", "What is a spinlock?");
        // Two names that differ only in letter case. Unticking the single option for them must
        // drop both sessions.
        SaveSession("MASSIVE DYNAMIC", "What is a semaphore?");
        SaveSession("Gringotts", "What is a read-write lock?");
        var history = await OpenFromSettingsAsync("Gringotts");
        Click(history.FindControl<Button>("ExportHistoryButton")!);
        var export = await DialogOfAsync<SessionHistoryExportWindow>(history);
        var next = export.FindControl<Button>("ContinueButton")!;

        // One ContinueButton moves the dialog on step by step. The first click reaches the company
        // options, the second the format picker, and the third runs the export.
        Click(next);
        // The option is found by its label ignoring case, so the test holds whichever spelling the
        // dialog shows for the pair.
        export.FindControl<Panel>("CompanyOptionsPanel")!.Children.OfType<CheckBox>()
            .Single(option => option.GetLogicalDescendants().OfType<TextBlock>()
                .Any(label => string.Equals(label.Text, "Massive Dynamic", StringComparison.OrdinalIgnoreCase)))
            .IsChecked = false;
        Click(next);
        // The picker index is set from the enum's numeric value, so the order of the items must
        // follow SessionHistoryExportFormat.
        export.FindControl<ComboBox>("FormatPicker")!.SelectedIndex = (int)SessionHistoryExportFormat.Clipboard;
        Click(next);
        // The clipboard is read only once StatusText is visible, which marks the export as
        // finished.
        await UntilAsync(() => export.FindControl<TextBlock>("StatusText")!.IsVisible);

        var copied = await export.Clipboard!.TryGetTextAsync();
        Assert.Contains("What is a read-write lock?", copied);
        Assert.DoesNotContain("What is a spinlock?", copied);
        Assert.DoesNotContain("What is a semaphore?", copied);
        export.Close();
        history.Close();
    }

    private static string ExportDoc(IReadOnlyList<SessionHistorySessionReference> sessions)
    {
        // A fresh temporary name on each call keeps the Doc exports of different tests apart.
        var file = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.doc");
        // The writer hands the open file to the callback, which renders the Doc export of the
        // fixed day with English labels.
        SessionHistoryFileWriter.Write(file, true, output => SessionHistoryExportWriter.Write(
            output, SessionHistoryExportFormat.Doc, SessionHistoryExportContent.Build(Day, Day, sessions, russian: false)));
        Assert.True(File.Exists(file));
        // The visible body comes before the stored entries of the compound file.
        var document = File.ReadAllText(file);
        // Cutting at the first poifsentry group keeps only the visible RTF body, so the assertions
        // cannot match text stored again after it. If no such group existed, IndexOf would return
        // -1 and the range would throw, which fails the test.
        return document[..document.IndexOf(@"{\*\poifsentry", StringComparison.Ordinal)];
    }

    [Fact]
    public void DocExport_WritesADocumentHoldingTheSessionText()
    {
        SaveSession("Umbrella", "Why is a volatile field not enough?");
        var body = ExportDoc(SavedSessionsOf("Umbrella"));

        Assert.Contains("Why is a volatile field not enough?", body);
        Assert.Contains("I take the locks in one fixed order.", body);
    }

    [Fact]
    public void DocExport_EmbedsTheSessionsScreenshotAsAPicture()
    {
        var screenshot = StoreScreenshot();
        SaveSession("Soylent", "What does this stack trace say?", screenshot);
        var body = ExportDoc(SavedSessionsOf("Soylent"));

        // The RTF picture group must declare a PNG at the bitmap's size of 40 by 20 pixels.
        Assert.Contains(@"\pict\pngblip\picw40\pich20", body);
        // The first 32 bytes of the PNG, as ReadScreenshot returns them, are written as 64 hex
        // characters and must appear in the picture data.
        Assert.Contains(Convert.ToHexString(SessionHistoryExportWriter.ReadScreenshot(screenshot).Png)[..64], body);
    }

    [Fact]
    public void Archive_ExportedAndImportedIntoAnEmptyHistoryBringsTheSessionBack()
    {
        SaveSession("Hooli", "How does a thread pool size itself?");
        var sessions = SavedSessionsOf("Hooli");
        var emptyHistory = Directory.CreateTempSubdirectory().FullName;

        // An empty id list means no local session counts as already held. History and screenshots
        // go to fresh folders, so the read below sees only the import.
        var imported = SessionHistoryTransferArchive.Import(ExportArchive(sessions), [], emptyHistory, Directory.CreateTempSubdirectory().FullName);

        Assert.Equal(1, imported);
        var session = Assert.Single(ReadHistory(emptyHistory).Sessions);
        Assert.Equal(Day, session.Date);
        Assert.Equal("Hooli", session.Session.SessionName);
        // The entry texts must come back complete and in the same order.
        Assert.Equal(sessions[0].Session.Entries.Select(entry => entry.Text), session.Session.Entries.Select(entry => entry.Text));
    }

    [Fact]
    public void Archive_ASessionTheHistoryAlreadyHoldsIsNotImportedAgain()
    {
        SaveSession("Vandelay", "What is a memory barrier?");
        var sessions = SavedSessionsOf("Vandelay");
        var history = Directory.CreateTempSubdirectory().FullName;

        // The window passes the ids of the local sessions.
        var imported = SessionHistoryTransferArchive.Import(ExportArchive(sessions),
            sessions.Select(reference => reference.Session.Id!.Value), history, Directory.CreateTempSubdirectory().FullName);

        // Import returns how many sessions it added. Skipping the one known id gives 0, and no
        // history file is written.
        Assert.Equal(0, imported);
        Assert.Empty(LocalSessionHistoryStore.FindFiles(history));
    }

    [Fact]
    public void Archive_TheScreenshotTravelsWithItsSession()
    {
        var screenshot = StoreScreenshot();
        SaveSession("Wonka", "Can you read this query plan?", screenshot);
        var history = Directory.CreateTempSubdirectory().FullName;
        var screenshots = Directory.CreateTempSubdirectory().FullName;

        // The screenshot travels inside the archive and is written into the screenshots folder
        // passed to Import.
        SessionHistoryTransferArchive.Import(ExportArchive(SavedSessionsOf("Wonka")), [], history, screenshots);

        var restored = Assert.Single(ReadHistory(history).Sessions).Session.Entries.Single(entry => entry.IsScreenshot).ScreenshotPath!;
        // The restored entry points into the new folder rather than at the original path, and the
        // bytes of the file are unchanged.
        Assert.Equal(screenshots, Path.GetDirectoryName(restored));
        Assert.Equal(File.ReadAllBytes(screenshot), File.ReadAllBytes(restored));
    }

    [Fact]
    public void Archive_AScreenshotWhoseBytesChangedIsRefusedAndNothingIsImported()
    {
        SaveSession("Tyrell", "Why is this index not used?", StoreScreenshot());
        var archive = ExportArchive(SavedSessionsOf("Tyrell"));
        using (var zip = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Update, leaveOpen: true))
        {
            // Screenshots sit under the screenshots/ prefix in the archive, and exactly one is
            // expected here.
            var entry = zip.Entries.Single(item => item.FullName.StartsWith("screenshots/", StringComparison.Ordinal));
            using var stream = entry.Open();
            // Overwriting the last byte keeps the entry's length the same but changes its content.
            stream.Position = stream.Length - 1;
            stream.WriteByte(0x42);
        }
        // Disposing the ZipArchive wrote the changed entry back into the memory stream, which is
        // rewound here for Import.
        archive.Position = 0;
        var history = Directory.CreateTempSubdirectory().FullName;
        var screenshots = Directory.CreateTempSubdirectory().FullName;

        // Import must throw InvalidDataException and leave both target folders empty, so one bad
        // screenshot blocks the whole archive rather than letting part of it in.
        Assert.Throws<InvalidDataException>(() => SessionHistoryTransferArchive.Import(archive, [], history, screenshots));
        Assert.Empty(LocalSessionHistoryStore.FindFiles(history));
        Assert.Empty(Directory.EnumerateFiles(screenshots));
    }

    [Fact]
    public async Task Deletion_AlsoRemovesTheScreenshotsOfTheDeletedSessions()
    {
        var screenshot = StoreScreenshot();
        SaveSession("Cyberdyne", "What is on this screen?", screenshot);

        // Deletes every file in the default history. The screenshot that a deleted session refers
        // to must go with it.
        Assert.True(await SessionHistoryDeletion.TryDeleteAsync(LocalSessionHistoryStore.FindFiles()));

        Assert.Empty(LocalSessionHistoryStore.FindFiles());
        Assert.False(File.Exists(screenshot));
    }

    [AvaloniaFact]
    public async Task Statistics_RequestedInTheWindowAreComputedByTheServerFromTheDay()
    {
        await using var backend = await Backend.StartAsync();
        SaveSession("Pied Piper", "How would you shard a user table?");
        var history = await OpenFromSettingsAsync("Pied Piper");
        // The statistics card is the single SessionHistoryStatisticsView among the history panel's
        // children. The first button inside it requests the statistics.
        var card = history.FindControl<StackPanel>("HistoryPanel")!.Children.OfType<SessionHistoryStatisticsView>().Single();

        Click(card.GetVisualDescendants().OfType<Button>().First());
        // Waits until the card holds the result computed by the server.
        var statistics = await WaitForAsync(() => card.Statistics);

        var improvement = Assert.Single(statistics.Improvements);
        Assert.Equal("How would you shard a user table?", improvement.Question);
        Assert.Equal("I take the locks in one fixed order.", improvement.CandidateAnswer);
        // The test expects the local backend to give a communication score of 100 for this
        // session.
        Assert.Equal(100, statistics.Evaluation.Communication.Score);
        history.Close();
    }

    [AvaloniaFact]
    public async Task Statistics_WhenTheServerIsUnreachableTheCardShowsTheErrorAndCanRetry()
    {
        // The backend is started and then disposed at once, so the statistics request finds no
        // server answering.
        await (await Backend.StartAsync()).DisposeAsync();
        SaveSession("Stark", "How do you roll back a migration?");
        var history = await OpenFromSettingsAsync("Stark");
        var card = history.FindControl<StackPanel>("HistoryPanel")!.Children.OfType<SessionHistoryStatisticsView>().Single();
        var button = card.GetVisualDescendants().OfType<Button>().First();

        Click(button);
        string Texts() => string.Join(" ", card.GetVisualDescendants().OfType<TextBlock>().Where(block => block.IsVisible).Select(block => block.Text));
        // The lambda returns an empty string, which is not null, once the error text is visible.
        // This fits the bool check to the class-typed waiter.
        await WaitForAsync(() => Texts().Contains("Не удалось получить статистику") ? "" : null);

        Assert.Null(card.Statistics);
        Assert.False(card.IsLoading);
        // After the failure the card is idle and has no result, and its button is enabled again so
        // the user can retry.
        Assert.True(button.IsEnabled);
        history.Close();
    }
}
