/*
 * Reads raw resource bytes out of a Windows EXE or DLL. The constructor maps the file as a
 * data-only image with LoadLibraryEx, and that module handle is the shared state.
 * FindFirstResourceName and ReadResource both use the handle, and both throw
 * ObjectDisposedException once Dispose has freed it and set it to zero. A typical sequence finds
 * the first name of a resource type, then passes that identifier to ReadResource. Native failures
 * surface as Win32Exception with the last Win32 error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

internal sealed class WindowsPeResourceReader : IDisposable
{
    /// <summary>
    /// LOAD_LIBRARY_AS_DATAFILE and LOAD_LIBRARY_AS_IMAGE_RESOURCE together map the file for
    /// resource access without running its code or resolving its imports.
    /// </summary>
    private const uint LoadLibraryAsDataFile = 2;
    private const uint LoadLibraryAsImageResource = 32;

    private nint _module;

    public WindowsPeResourceReader(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("Чтение ресурсов EXE/DLL доступно только в Windows.");
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Файл с иконкой не найден.", filePath);
        }

        _module = LoadLibraryEx(filePath, nint.Zero, LoadLibraryAsDataFile | LoadLibraryAsImageResource);
        if (_module == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public WindowsPeResourceIdentifier? FindFirstResourceName(int resourceType)
    {
        EnsureNotDisposed();

        WindowsPeResourceIdentifier? result = null;
        // The callback stores the first name it gets and returns false, which ends enumeration
        // after that one item; when the type has no resources it never runs and result stays null.
        EnumResourceNameProc callback = (nint _, nint _, nint name, nint _) =>
        {
            // The name is turned into a managed identifier here, because the pointer is given only
            // for the duration of this callback.
            result = WindowsPeResourceIdentifier.FromPointer(name);
            return false;
        };

        EnumResourceNames(_module, WindowsPeResourceIdentifier.MakeIntResource(resourceType), callback, nint.Zero);
        // KeepAlive stops the delegate from being collected while native code still holds the
        // function pointer marshalled from it.
        GC.KeepAlive(callback);

        return result;
    }

    public byte[] ReadResource(int resourceType, WindowsPeResourceIdentifier resourceName)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(resourceName);

        nint resourceInfo = nint.Zero;
        // FindResource runs inside WithPointer so the unmanaged copy of a string name stays
        // allocated during the call; the native order is name first, then type.
        resourceName.WithPointer(namePointer =>
        {
            resourceInfo = FindResource(_module, namePointer, WindowsPeResourceIdentifier.MakeIntResource(resourceType));
        });

        if (resourceInfo == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var resourceSize = SizeofResource(_module, resourceInfo);
        if (resourceSize == 0)
        {
            throw new InvalidDataException("Ресурс иконки не содержит данных.");
        }

        var resourceHandle = LoadResource(_module, resourceInfo);
        if (resourceHandle == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The locked pointer refers to the loaded module's memory, so the bytes are copied into a
        // managed array that stays valid after Dispose.
        var lockedResource = LockResource(resourceHandle);
        if (lockedResource == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The checked cast throws OverflowException when the size exceeds int.MaxValue.
        var resourceBytes = new byte[checked((int)resourceSize)];
        Marshal.Copy(lockedResource, resourceBytes, 0, resourceBytes.Length);
        return resourceBytes;
    }

    public void Dispose()
    {
        // Zero means the module was already freed, so calling Dispose again does nothing.
        if (_module == nint.Zero)
        {
            return;
        }

        FreeLibrary(_module);
        _module = nint.Zero;
    }

    private void EnsureNotDisposed()
    {
        if (_module == nint.Zero)
        {
            throw new ObjectDisposedException(nameof(WindowsPeResourceReader));
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryEx(string fileName, nint file, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(nint module);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumResourceNames(nint module, nint type, EnumResourceNameProc callback, nint parameter);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindResource(nint module, nint name, nint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SizeofResource(nint module, nint resourceInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LoadResource(nint module, nint resourceInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LockResource(nint resourceHandle);

    private delegate bool EnumResourceNameProc(nint module, nint type, nint name, nint parameter);
}
