namespace Melvalin.Avalonia.Services;

internal sealed record WindowsIconImage(
    byte Width,
    byte Height,
    byte ColorCount,
    byte Reserved,
    ushort Planes,
    ushort BitCount,
    byte[] Data);

internal static class WindowsIconFileService
{
    private const int HeaderSize = 6;
    private const int EntrySize = 16;

    /// <summary>
    /// Reads a .ico file: a 6-byte ICONDIR (reserved 0, type 1, count), then one 16-byte
    /// ICONDIRENTRY per image, each pointing at its image bytes by size and offset.
    /// </summary>
    public static IReadOnlyList<WindowsIconImage> Parse(byte[] iconBytes)
    {
        ArgumentNullException.ThrowIfNull(iconBytes);
        if (iconBytes.Length < HeaderSize) throw new InvalidDataException("Файл иконки слишком короткий.");

        using var reader = new BinaryReader(new MemoryStream(iconBytes, false));
        var reserved = reader.ReadUInt16();
        var type = reader.ReadUInt16();
        var count = reader.ReadUInt16();
        if (reserved != 0 || type != 1) throw new InvalidDataException("Файл не является иконкой ICO.");
        if (count == 0) throw new InvalidDataException("В файле иконки нет изображений.");
        if (iconBytes.Length < HeaderSize + (long)count * EntrySize) throw new InvalidDataException("Каталог иконки обрезан.");

        var images = new List<WindowsIconImage>(count);
        for (var index = 0; index < count; index++)
        {
            var width = reader.ReadByte();
            var height = reader.ReadByte();
            var colorCount = reader.ReadByte();
            var entryReserved = reader.ReadByte();
            var planes = reader.ReadUInt16();
            var bitCount = reader.ReadUInt16();
            var size = reader.ReadUInt32();
            var offset = reader.ReadUInt32();
            // The image must lie wholly inside the file and be non-empty.
            if (size == 0 || (long)offset + size > iconBytes.Length) throw new InvalidDataException("Изображение иконки выходит за пределы файла.");

            var data = new byte[size];
            Buffer.BlockCopy(iconBytes, checked((int)offset), data, 0, data.Length);
            images.Add(new WindowsIconImage(width, height, colorCount, entryReserved, planes, bitCount, data));
        }

        return images;
    }
}
