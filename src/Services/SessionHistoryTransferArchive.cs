/*
 * Packs session history into a zip archive and restores it. The archive holds a versioned
 * manifest, one JSON record per session under sessions/, and screenshots under screenshots/ named
 * by their SHA-256 hex digest and extension. Identical images therefore share a single entry.
 * Import first validates the manifest and every session record, skipping sessions that already
 * exist locally. It then restores the referenced screenshots through a temporary staging directory
 * with digest checks, and only after that saves the sessions. Export returns how many screenshot
 * paths could not be archived; Import returns how many sessions were saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryTransferArchive
{
    private const string ManifestName = "manifest.json";
    private const string SessionPrefix = "sessions/";
    private const string ScreenshotPrefix = "screenshots/";
    private const int ArchiveVersion = 1;
    /// <summary>
    /// Length of a SHA-256 digest in hex: 32 bytes give 64 characters.
    /// </summary>
    private const int DigestLength = 64;

    /// <summary>
    /// The archive is opened with leaveOpen set, so the caller's stream stays usable after the
    /// archive is disposed at the end of the method.
    /// </summary>
    public static int Export(Stream output, IEnumerable<SessionHistorySessionReference> sessions)
    {
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, true);
        WriteJson(archive, ManifestName, new Manifest(ArchiveVersion));
        var exported = new HashSet<Guid>();
        // Caches the archive name for each source path (keyed case-insensitively), so each file is
        // hashed once. A null value records that the file was rejected.
        var screenshots = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Holds archive names already written. Two source paths with identical content map to one
        // name and are stored only once.
        var archivedScreenshots = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reference in sessions)
        {
            // A session without an Id gets a fresh one so it can be named. When the same id
            // appears again, the later reference is skipped and the first one wins.
            var id = reference.Session.Id ?? Guid.NewGuid();
            if (!exported.Add(id))
                continue;
            var entries = new List<SessionHistoryEntry>();
            foreach (var entry in reference.Session.Entries)
            {
                if (string.IsNullOrEmpty(entry.ScreenshotPath))
                {
                    entries.Add(entry);
                    continue;
                }
                if (!screenshots.TryGetValue(entry.ScreenshotPath, out var archived))
                {
                    archived = StoreScreenshot(archive, entry.ScreenshotPath, archivedScreenshots);
                    screenshots.Add(entry.ScreenshotPath, archived);
                }
                // An entry whose screenshot could not be stored is kept, with its path cleared,
                // only if it has text. An image-only entry pointing at a rejected file is dropped.
                if (archived is not null || entry.Text.Length > 0)
                    entries.Add(entry with { ScreenshotPath = archived });
            }
            WriteJson(archive, SessionPrefix + LocalSessionHistoryStore.GetFileName(reference.Date, id), reference.Session with { Entries = entries });
        }
        // Counts distinct source paths rejected by StoreScreenshot, not the number of entries that
        // referenced them.
        return screenshots.Values.Count(path => path is null);
    }

    /// <summary>
    /// Throws InvalidDataException for an unsupported version, a malformed or duplicate session
    /// name, a bad record, an empty archive or a screenshot whose digest does not match. Sessions
    /// whose ids are listed in existingIds, or whose file is already on disk, are skipped rather
    /// than overwritten.
    /// </summary>
    public static int Import(Stream input, IEnumerable<Guid> existingIds, string historyDirectory, string screenshotsDirectory)
    {
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, true);
        // A missing manifest, or one larger than 1024 bytes, fails inside ReadJson.
        if (ReadJson<Manifest>(archive.GetEntry(ManifestName), 1024).Version != ArchiveVersion)
            throw new InvalidDataException("Unsupported session history archive version.");

        var imported = new HashSet<Guid>();
        var existing = existingIds.ToHashSet();
        var sessions = new List<SessionHistorySessionReference>();
        var screenshots = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith(SessionPrefix, StringComparison.Ordinal)))
        {
            // The duplicate check runs before the skip below, so a repeated id is rejected even
            // when that session already exists locally.
            if (!LocalSessionHistoryStore.TryParseFileName(entry.FullName.AsSpan(SessionPrefix.Length), out var date, out var id) || !imported.Add(id))
                throw new InvalidDataException("Invalid or duplicate session in archive.");
            if (existing.Contains(id) || File.Exists(Path.Combine(historyDirectory, LocalSessionHistoryStore.GetFileName(date, id))))
                continue;
            // A session record may be at most 64 MiB uncompressed.
            var session = ReadJson<SessionHistorySession>(entry, 64 * 1024 * 1024);
            if (session.Start is null || session.End is null || session.Entries is null)
                throw new InvalidDataException("Invalid session record in archive.");
            var entries = new List<SessionHistoryEntry>(session.Entries.Count);
            foreach (var message in session.Entries)
            {
                // Rejects null messages, null text and speaker values that are not defined in the
                // enum.
                if (message?.Text is null || !Enum.IsDefined(message.Speaker))
                    throw new InvalidDataException("Invalid message in session archive.");
                var archivedScreenshot = message.ScreenshotPath;
                if (archivedScreenshot is null)
                {
                    entries.Add(message);
                    continue;
                }
                // Several messages may reference the same screenshot; the dictionary holds one
                // archive entry per lowercase file name.
                var fileName = GetScreenshotFileName(archivedScreenshot);
                if (!screenshots.ContainsKey(fileName))
                    screenshots.Add(fileName, archive.GetEntry(archivedScreenshot) ?? throw new InvalidDataException("Missing screenshot in archive."));
                // Points the message at the location where RestoreScreenshots will place the file.
                entries.Add(message with { ScreenshotPath = Path.Combine(screenshotsDirectory, fileName) });
            }
            // The Id is replaced with the one parsed from the entry name, so the saved file name
            // and the record agree.
            sessions.Add(new SessionHistorySessionReference(date, 0, session with { Id = id, Entries = entries }));
        }
        // Counts every valid session name, including skipped ones. An archive whose sessions all
        // exist locally therefore returns 0 instead of throwing.
        if (imported.Count == 0)
            throw new InvalidDataException("Session history archive is empty.");
        // Screenshots are in place before any session that references them is saved.
        RestoreScreenshots(screenshots, screenshotsDirectory);
        var restored = 0;
        foreach (var reference in sessions)
        {
            var id = reference.Session.Id!.Value;
            var path = Path.Combine(historyDirectory, LocalSessionHistoryStore.GetFileName(reference.Date, id));
            try
            {
                LocalSessionHistoryStore.Save(reference.Date, id, reference.Session, historyDirectory);
                restored++;
            }
            catch (IOException) when (File.Exists(path))
            {
                // A concurrent save reached the file first; preserve the fully written local session.
            }
        }
        return restored;
    }

    /// <summary>
    /// Works in two passes. Every entry is first extracted to staging and verified, so a digest
    /// mismatch aborts before anything is written to the target directory. The second pass copies
    /// the verified files across.
    /// </summary>
    private static void RestoreScreenshots(IReadOnlyDictionary<string, ZipArchiveEntry> screenshots, string directory)
    {
        if (screenshots.Count == 0)
            return;
        // Each run gets its own temporary directory, which the finally block removes.
        var staging = Directory.CreateTempSubdirectory("session-history-");
        try
        {
            foreach (var (fileName, entry) in screenshots)
            {
                var stagedPath = Path.Combine(staging.FullName, fileName);
                using (var source = entry.Open())
                using (var destination = File.Create(stagedPath))
                    source.CopyTo(destination);
                VerifyScreenshot(stagedPath, fileName);
            }
            Directory.CreateDirectory(directory);
            foreach (var fileName in screenshots.Keys)
            {
                var path = Path.Combine(directory, fileName);
                // An existing file is not overwritten. It is verified instead, so a local file
                // with the same name but different content throws.
                if (!File.Exists(path))
                {
                    try
                    {
                        SessionHistoryFileWriter.Write(path, false, destination =>
                        {
                            using var source = File.OpenRead(Path.Combine(staging.FullName, fileName));
                            source.CopyTo(destination);
                        });
                        continue;
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                    }
                }
                VerifyScreenshot(path, fileName);
            }
        }
        finally
        {
            // DirectoryInfo.Delete without recursion needs an empty directory, so the staged files
            // are removed first. This also runs when a step above fails.
            foreach (var path in Directory.EnumerateFiles(staging.FullName))
                File.Delete(path);
            staging.Delete();
        }
    }

    private static void VerifyScreenshot(string path, string fileName)
    {
        using var stream = File.OpenRead(path);
        var digest = Convert.ToHexString(SHA256.HashData(stream));
        // Convert.ToHexString returns uppercase, while names are stored in lowercase, hence the
        // case-insensitive comparison against the first 64 characters.
        if (!fileName.AsSpan(0, DigestLength).Equals(digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Screenshot checksum mismatch.");
    }

    /// <summary>
    /// Accepts "screenshots/" followed by 64 hex digits, a dot and a supported extension. For
    /// example, "screenshots/" + 64 hex + ".png" becomes the lowercased 64 hex + ".png".
    /// Lowercasing matches the names Export writes.
    /// </summary>
    private static string GetScreenshotFileName(string archiveName)
    {
        if (!archiveName.StartsWith(ScreenshotPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("Invalid screenshot reference in archive.");
        var fileName = archiveName[ScreenshotPrefix.Length..];
        if (fileName.Length <= DigestLength
            || fileName[DigestLength] != '.'
            || !fileName[..DigestLength].All(Uri.IsHexDigit)
            || !ScreenshotFileStore.IsSupportedExtension(fileName[DigestLength..]))
        {
            throw new InvalidDataException("Invalid screenshot name in archive.");
        }
        return fileName.ToLowerInvariant();
    }

    private static T ReadJson<T>(ZipArchiveEntry? entry, int maxBytes)
    {
        // The size limit is checked against the entry's declared uncompressed length before it is
        // opened. JSON that deserializes to null is also rejected.
        if (entry is null || entry.Length <= 0 || entry.Length > maxBytes)
            throw new InvalidDataException("Invalid session history archive entry.");
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream) is T value ? value : throw new InvalidDataException("Invalid archive record.");
    }

    private static void WriteJson<T>(ZipArchive archive, string name, T value)
    {
        using var stream = archive.CreateEntry(name).Open();
        JsonSerializer.Serialize(stream, value);
    }

    /// <summary>
    /// Returns null for paths that ScreenshotFileStore does not treat as stored screenshots.
    /// Otherwise it returns the content-based archive name, writing the entry only the first time
    /// that name is seen.
    /// </summary>
    private static string? StoreScreenshot(ZipArchive archive, string path, HashSet<string> store)
    {
        if (!ScreenshotFileStore.IsStoredScreenshot(path))
            return null;
        using var source = File.OpenRead(path);
        var digest = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        var name = ScreenshotPrefix + digest + Path.GetExtension(path).ToLowerInvariant();
        if (store.Add(name))
        {
            // Hashing read the stream to its end, so it is rewound before the copy. The entry is
            // stored without compression.
            source.Position = 0;
            using var entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
            source.CopyTo(entry);
        }
        return name;
    }

    private sealed record Manifest(int Version);
}
