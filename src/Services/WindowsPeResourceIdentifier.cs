/*
 * Holds a Win32 resource identifier, either a 16-bit integer id or a string name, and converts it
 * to and from the pointer form that the resource APIs use.
 */
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

internal sealed record WindowsPeResourceIdentifier(ushort? Id, string? Name)
{
    /// <summary>
    /// The checked cast throws OverflowException for any id outside 0 to 65535.
    /// </summary>
    public static WindowsPeResourceIdentifier FromId(int id) =>
        new(checked((ushort)id), null);

    public static WindowsPeResourceIdentifier FromPointer(nint pointer)
    {
        // Under the MAKEINTRESOURCE convention, a pointer with no bits set above the low 16 is an
        // integer id; any other value points to a UTF-16 name.
        if ((pointer.ToInt64() >>> 16) == 0)
        {
            return FromId(pointer.ToInt32());
        }

        return new WindowsPeResourceIdentifier(
            null,
            Marshal.PtrToStringUni(pointer)
            ?? throw new InvalidDataException("Не удалось прочитать имя PE-ресурса."));
    }

    public static nint MakeIntResource(int identifier) => new(identifier);

    public void WithPointer(Action<nint> action)
    {
        if (Id is not null)
        {
            action(MakeIntResource(Id.Value));
            return;
        }

        // The name is copied to unmanaged memory and freed once action returns, so the pointer
        // must not be kept beyond the callback.
        var namePointer = Marshal.StringToHGlobalUni(
            Name ?? throw new InvalidOperationException("Не задан идентификатор PE-ресурса."));

        try
        {
            action(namePointer);
        }
        finally
        {
            Marshal.FreeHGlobal(namePointer);
        }
    }
}
