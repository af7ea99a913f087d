/*
 * Enums for session history: content kind (Markdown or code), export format including clipboard
 * and archive, and which part of an export, from title to screenshot.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using NSS = SkiaSharp;

namespace Melvalin.Avalonia.Services;

internal enum SessionHistoryContentKind
{
    Markdown,
    Code
}

internal enum SessionHistoryExportFormat
{
    Pdf,
    Txt,
    Doc,
    Clipboard,
    Archive
}

internal enum SessionHistoryExportKind
{
    Title,
    Period,
    Company,
    Session,
    Message,
    Text,
    Screenshot
}
