/*
 * Saves one interview session into a fresh temporary folder and reads it back through the history
 * store, then checks the fields that come back and the text of the PDF and plain-text exports.
 * SavedSessionsAsync writes the two-entry session and returns the document that the reader builds
 * from every history file in that folder. Each call gets its own folder, so both tests see exactly
 * the session they saved and nothing from other tests.
 */
using System.Diagnostics;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Xunit;

namespace Melvalin.Tests;

public sealed class SessionHistoryTests
{
    private static async Task<SessionHistoryDocument> SavedSessionsAsync()
    {
        // A new folder on each call keeps the document down to the one session saved below, which
        // the Assert.Single in the first test relies on.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var day = new DateOnly(2026, 3, 5);
        LocalSessionHistoryStore.Save(day, Guid.NewGuid(), new SessionHistorySession(
            "2026-03-05T10:00:00", "2026-03-05T10:20:00",
            new List<SessionHistoryEntry>
            {
                new(SessionHistorySpeaker.Interviewer, "What is a mutex?", null, new DateTime(2026, 3, 5, 10, 1, 0)),
                new(SessionHistorySpeaker.Ai, "A lock that one thread holds at a time.", null, new DateTime(2026, 3, 5, 10, 1, 5))
            },
            "Acme"), folder);
        return await SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles(folder));
    }

    [Fact]
    public async Task SavedSession_IsReadBackWithItsCompanyAndMessages()
    {
        var document = await SavedSessionsAsync();
        var session = Assert.Single(document.Sessions);
        Assert.Equal(new DateOnly(2026, 3, 5), session.Date);
        Assert.Equal("Acme", session.Session.SessionName);
        Assert.Equal(2, session.Session.Entries.Count);
    }

    [Theory]
    [InlineData("Pdf")]
    [InlineData("Txt")]
    public async Task Export_HoldsTheQuestionsAndAnswers(string formatName)
    {
        var format = Enum.Parse<SessionHistoryExportFormat>(formatName);
        var document = await SavedSessionsAsync();
        // The range takes in the whole month around the saved session's day, so the session falls
        // inside it and its entries reach the export.
        var paragraphs = SessionHistoryExportContent.Build(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31), document.Sessions, russian: false);
        var file = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.{format}");
        await using (var output = File.Create(file))
            SessionHistoryExportWriter.Write(output, format, paragraphs);

        // The PDF is turned back into text with the pdftotext command-line tool, so that tool must
        // be on PATH. The text export is read as it is.
        var text = format == SessionHistoryExportFormat.Pdf ? PdfToText(file) : await File.ReadAllTextAsync(file);
        Assert.Contains("What is a mutex?", text);
        Assert.Contains("one thread holds at a time", text);
    }

    private static string PdfToText(string pdf)
    {
        // The trailing - makes pdftotext write to standard output. The output is read to its end
        // before waiting for exit, so a full pipe cannot hold the process up.
        var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
