/*
 * Replaces the icons of a Windows executable with the images parsed from .ico bytes, then checks
 * that the result still loads. Patch saves the overlay and records every existing group-icon name
 * and language before anything is written. It then writes each image as an RT_ICON for each
 * recorded language, and a rebuilt group-icon directory under each recorded name and language, all
 * in one BeginUpdateResource transaction. After that it writes the overlay back and reloads the
 * file to confirm that each group target can be found. ResourceIdentifier holds a resource as a
 * numeric id or a string name and gives the native calls a pointer only while a callback runs.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

internal static class WindowsExecutableIconPatcher
{
    /// <summary>
    /// Win32 numeric resource types passed through MakeIntResource: 3 is RT_ICON, 14 is
    /// RT_GROUP_ICON.
    /// </summary>
    private const int IconResourceType = 3;
    private const int GroupIconResourceType = 14;
    /// <summary>
    /// LOAD_LIBRARY_AS_DATAFILE and LOAD_LIBRARY_AS_IMAGE_RESOURCE are combined so the executable
    /// is mapped only for reading resources, without running its code.
    /// </summary>
    private const uint LoadLibraryAsDataFile = 0x00000002;
    private const uint LoadLibraryAsImageResource = 0x00000020;
    /// <summary>
    /// ERROR_RESOURCE_TYPE_NOT_FOUND, which EnumerateResourceNames treats as an empty result rather
    /// than a failure.
    /// </summary>
    private const int ResourceTypeNotFoundError = 1813;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr BeginUpdateResource(string fileName, [MarshalAs(UnmanagedType.Bool)] bool deleteExistingResources);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UpdateResource(IntPtr updateHandle, IntPtr type, IntPtr name, ushort language, byte[] data, uint dataSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EndUpdateResource(IntPtr updateHandle, [MarshalAs(UnmanagedType.Bool)] bool discard);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FreeLibrary(IntPtr module);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumResourceNames(IntPtr module, IntPtr type, EnumResourceNameProc callback, IntPtr parameter);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumResourceLanguages(IntPtr module, IntPtr type, IntPtr name, EnumResourceLanguageProc callback, IntPtr parameter);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindResourceEx(IntPtr module, IntPtr type, IntPtr name, ushort language);

    /// <summary>
    /// Callback signatures for the enumeration APIs; returning true asks the API to continue with
    /// the next entry.
    /// </summary>
    private delegate bool EnumResourceNameProc(IntPtr module, IntPtr type, IntPtr name, IntPtr parameter);

    private delegate bool EnumResourceLanguageProc(IntPtr module, IntPtr type, IntPtr name, ushort language, IntPtr parameter);

    public static void Patch(string executablePath, byte[] iconBytes)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Изменение иконки EXE доступно только в Windows.");
        if (!File.Exists(executablePath)) throw new FileNotFoundException("Запускаемый файл не найден.", executablePath);

        // The icon is parsed before the executable is touched, so bad icon data fails with the
        // file unchanged.
        var images = WindowsIconFileService.Parse(iconBytes);
        // The overlay and the group targets are both read from the unmodified file, because the
        // resource update below changes it.
        var overlay = WindowsExecutableOverlayService.Capture(executablePath);
        var groupTargets = GetGroupIconTargets(executablePath);
        UpdateIconResources(executablePath, images, groupTargets);
        WindowsExecutableOverlayService.Restore(executablePath, overlay);
        ValidatePatchedExecutable(executablePath, groupTargets);
    }

    /// <summary>
    /// Writes every image once per distinct language among the targets, using ids 1..images.Count,
    /// and then writes one group directory per target. For example, 3 images with targets (1,
    /// 0x409) and (1, 0) give 6 RT_ICON writes and 2 group writes.
    /// </summary>
    private static void UpdateIconResources(string executablePath, IReadOnlyList<WindowsIconImage> images, IReadOnlyList<ResourceTarget> groupTargets)
    {
        // Passing false keeps the resources already in the file, and only entries with the same
        // type, name and language get replaced.
        var updateHandle = BeginUpdateResource(executablePath, false);
        if (updateHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

        var success = false;
        try
        {
            var languages = groupTargets.Select(target => target.Language).Distinct().ToArray();
            foreach (var language in languages)
            {
                for (var index = 0; index < images.Count; index++)
                {
                    var image = images[index];
                    UpdateResourceOrThrow(
                        updateHandle,
                        ResourceIdentifier.FromId(IconResourceType),
                        ResourceIdentifier.FromId(index + 1),
                        language,
                        image.Data);
                }
            }

            // The directory is built once and shared by every target, because each target points
            // at the same RT_ICON ids.
            var groupIcon = BuildGroupIconData(images);
            foreach (var target in groupTargets)
                UpdateResourceOrThrow(
                    updateHandle,
                    ResourceIdentifier.FromId(GroupIconResourceType),
                    target.Name,
                    target.Language,
                    groupIcon);

            // Commits the transaction; success is set only after this succeeds, so any exception
            // before it makes the finally block discard all pending writes.
            if (!EndUpdateResource(updateHandle, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            success = true;
        }
        finally
        {
            if (!success) EndUpdateResource(updateHandle, true);
        }
    }

    /// <summary>
    /// Builds the group-icon directory: reserved 0, type 1 for icons, and the image count, then one
    /// entry per image. Each entry copies the header fields of the image, its byte size and the
    /// RT_ICON id index + 1. With 2 images the count is 2 and the ids are 1 and 2, matching
    /// UpdateIconResources. The checked casts throw OverflowException past ushort or uint range.
    /// </summary>
    private static byte[] BuildGroupIconData(IReadOnlyList<WindowsIconImage> images)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write(checked((ushort)images.Count));

        for (var index = 0; index < images.Count; index++)
        {
            var image = images[index];
            writer.Write(image.Width);
            writer.Write(image.Height);
            writer.Write(image.ColorCount);
            writer.Write(image.Reserved);
            writer.Write(image.Planes);
            writer.Write(image.BitCount);
            writer.Write(checked((uint)image.Data.Length));
            writer.Write(checked((ushort)(index + 1)));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Lists every name and language pair of the existing group icons, so that each one is
    /// overwritten in place by the new directory.
    /// </summary>
    private static IReadOnlyList<ResourceTarget> GetGroupIconTargets(string executablePath)
    {
        var module = LoadLibraryEx(executablePath, IntPtr.Zero, LoadLibraryAsDataFile | LoadLibraryAsImageResource);
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            var names = EnumerateResourceNames(module, GroupIconResourceType);
            // An executable without group icons gets a single target of id 1 and language 0.
            if (names.Count == 0) return
            [
                new ResourceTarget(ResourceIdentifier.FromId(1), 0)
            ];

            var targets = new List<ResourceTarget>();
            foreach (var name in names)
            {
                var languages = EnumerateResourceLanguages(module, GroupIconResourceType, name);
                // A name whose language enumeration returns nothing still gets a target, with
                // language 0.
                if (languages.Count == 0)
                    targets.Add(new ResourceTarget(name, 0));
                else
                    targets.AddRange(languages.Select(language => new ResourceTarget(name, language)));
            }

            return targets;
        }
        finally
        {
            FreeLibrary(module);
        }
    }

    /// <summary>
    /// Collects the names of the given type through the callback. A failure with error 0 or 1813
    /// leaves the list empty, and any other error throws.
    /// </summary>
    private static IReadOnlyList<ResourceIdentifier> EnumerateResourceNames(IntPtr module, int resourceType)
    {
        var result = new List<ResourceIdentifier>();
        EnumResourceNameProc callback = (_, _, name, _) =>
        {
            // The name is converted while the pointer is handed to the callback, and only the
            // managed copy is kept.
            result.Add(ResourceIdentifier.FromPointer(name));
            return true;
        };

        if (!EnumResourceNames(module, MakeIntResource(resourceType), callback, IntPtr.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != 0 && error != ResourceTypeNotFoundError) throw new Win32Exception(error);
        }

        // Keeps the delegate reachable until the native enumeration that calls it has returned.
        GC.KeepAlive(callback);
        return result;
    }

    /// <summary>
    /// Collects the language ids of one named resource; unlike name enumeration, any nonzero error
    /// throws.
    /// </summary>
    private static IReadOnlyList<ushort> EnumerateResourceLanguages(
        IntPtr module,
        int resourceType,
        ResourceIdentifier resourceName)
    {
        var result = new List<ushort>();
        EnumResourceLanguageProc callback = (_, _, _, language, _) =>
        {
            result.Add(language);
            return true;
        };

        // The name pointer is valid only inside this lambda, so the native call has to happen
        // there.
        resourceName.WithPointer(namePointer =>
        {
            if (!EnumResourceLanguages(module, MakeIntResource(resourceType), namePointer, callback, IntPtr.Zero))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 0) throw new Win32Exception(error);
            }
        });

        GC.KeepAlive(callback);
        return result;
    }

    /// <summary>
    /// Nested WithPointer calls keep both the type pointer and the name pointer valid for the
    /// UpdateResource call, and free any string copies afterwards.
    /// </summary>
    private static void UpdateResourceOrThrow(
        IntPtr updateHandle,
        ResourceIdentifier resourceType,
        ResourceIdentifier resourceName,
        ushort language,
        byte[] data)
    {
        resourceType.WithPointer(typePointer =>
        {
            resourceName.WithPointer(namePointer =>
            {
                if (!UpdateResource(updateHandle, typePointer, namePointer, language, data, checked((uint)data.Length)))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            });
        });
    }

    /// <summary>
    /// Reloads the patched file as data and throws a Win32Exception for the first group target that
    /// FindResourceEx cannot find.
    /// </summary>
    private static void ValidatePatchedExecutable(string executablePath, IReadOnlyList<ResourceTarget> groupTargets)
    {
        var module = LoadLibraryEx(executablePath, IntPtr.Zero, LoadLibraryAsDataFile | LoadLibraryAsImageResource);
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            foreach (var target in groupTargets)
                target.Name.WithPointer(namePointer =>
                {
                    if (FindResourceEx(module, MakeIntResource(GroupIconResourceType), namePointer, target.Language) == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                });
        }
        finally
        {
            FreeLibrary(module);
        }
    }

    /// <summary>
    /// Puts a numeric id directly into the pointer value, following the MAKEINTRESOURCE convention
    /// that the Win32 resource APIs expect.
    /// </summary>
    private static IntPtr MakeIntResource(int identifier) => new(identifier);

    /// <summary>
    /// The factories set exactly one of Id and Name: Id for numeric resources, Name for
    /// string-named ones.
    /// </summary>
    private sealed record ResourceIdentifier(ushort? Id, string? Name)
    {
        public static ResourceIdentifier FromId(int id) => new(checked((ushort)id), null);

        public static ResourceIdentifier FromPointer(IntPtr pointer)
        {
            // A pointer with no bits above the low 16 is an integer id, so a value of 14 becomes
            // FromId(14). Any other pointer is read as a null-terminated UTF-16 name.
            if (pointer.ToInt64() >>> 16 == 0) return FromId(pointer.ToInt32());
            return new ResourceIdentifier(null, Marshal.PtrToStringUni(pointer)
                ?? throw new InvalidDataException("Не удалось прочитать имя PE-ресурса."));
        }

        /// <summary>
        /// Numeric ids are passed through as-is. A name is copied to unmanaged memory that is freed
        /// when the action returns or throws, so the action must not keep the pointer.
        /// </summary>
        public void WithPointer(Action<IntPtr> action)
        {
            if (Id.HasValue)
            {
                action(MakeIntResource(Id.Value));
                return;
            }

            var namePointer = Marshal.StringToHGlobalUni(Name ?? throw new InvalidOperationException("Не задан идентификатор PE-ресурса."));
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

    /// <summary>
    /// One name and language pair of a group-icon resource; it is both written and later checked.
    /// </summary>
    private sealed record ResourceTarget(ResourceIdentifier Name, ushort Language);
}
