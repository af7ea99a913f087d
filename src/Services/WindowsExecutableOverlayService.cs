/*
 * Saves and restores the bytes that follow a PE image's sections (the overlay). The image end is
 * the largest PointerToRawData + SizeOfRawData among the section headers. Capture copies
 * everything past that end. Restore recomputes the end from the current headers, cuts the file
 * there and appends the saved bytes, so it works after a tool has rewritten the sections. For
 * example, sections ending at 0x5000 in a 0x5200-byte file give a 0x200-byte overlay.
 */
using System.Reflection.PortableExecutable;

namespace Melvalin.Avalonia.Services;

internal static class WindowsExecutableOverlayService
{
    public static byte[] Capture(string executablePath)
    {
        var imageEnd = GetPeImageEnd(executablePath);
        var executableBytes = File.ReadAllBytes(executablePath);
        if (imageEnd > executableBytes.LongLength) throw new InvalidDataException("Размер секций PE превышает размер EXE-файла.");

        // The checked casts throw OverflowException when the overlay or offset exceeds int range.
        var overlayLength = checked((int)(executableBytes.LongLength - imageEnd));
        if (overlayLength == 0) return [];

        var overlay = new byte[overlayLength];
        Buffer.BlockCopy(executableBytes, checked((int)imageEnd), overlay, 0, overlay.Length);
        return overlay;
    }

    public static void Restore(string executablePath, byte[] overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        var imageEnd = GetPeImageEnd(executablePath);
        using var stream = new FileStream(executablePath, FileMode.Open, FileAccess.Write, FileShare.None);
        // Cutting at the new image end removes whatever now follows the sections before the saved
        // overlay is appended; an empty array leaves just the image.
        stream.SetLength(imageEnd);
        stream.Position = imageEnd;
        stream.Write(overlay);
    }

    private static long GetPeImageEnd(string executablePath)
    {
        using var stream = new FileStream(executablePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new PEReader(stream, PEStreamOptions.LeaveOpen);
        var sections = reader.PEHeaders.SectionHeaders;
        if (sections.Length == 0) throw new InvalidDataException("В EXE-файле не найдены PE-секции.");
        return sections.Max(section => (long)section.PointerToRawData + section.SizeOfRawData);
    }
}
