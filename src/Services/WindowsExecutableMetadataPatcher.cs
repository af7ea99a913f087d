/*
 * Sets the VERSIONINFO string fields of an executable to an application name using
 * Vestris.ResourceLib, then reads them back through FileVersionInfo to confirm them. The overlay
 * is captured before the resources are saved and restored afterwards. Patch throws if no string
 * table was updated or if the values read back differ.
 */
using System.Diagnostics;
using Vestris.ResourceLib;

namespace Melvalin.Avalonia.Services;

internal static class WindowsExecutableMetadataPatcher
{
    public static void Patch(string executablePath, string appName)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Изменение метаданных EXE доступно только в Windows.");

        var overlay = WindowsExecutableOverlayService.Capture(executablePath);
        var updatedTables = UpdateVersionResources(executablePath, appName);
        WindowsExecutableOverlayService.Restore(executablePath, overlay);

        // This check runs after the overlay is restored, so the file gets its appended data back
        // even when nothing was found.
        if (updatedTables == 0) throw new InvalidOperationException("В EXE-файле не найдены строковые метаданные VERSIONINFO.");
        Validate(executablePath, appName);
    }

    /// <summary>
    /// For every VersionResource that has StringFileInfo, sets four keys in each of its string
    /// tables and saves that resource back to the file. The return value counts the tables; one
    /// resource with two tables returns 2. For the name "Demo", OriginalFilename becomes
    /// "Demo.exe".
    /// </summary>
    private static int UpdateVersionResources(string executablePath, string appName)
    {
        using var info = new ResourceInfo();
        info.Load(executablePath);

        var versionKey = new ResourceId(Kernel32.ResourceTypes.RT_VERSION);
        if (!info.Resources.TryGetValue(versionKey, out var versionResources))
            throw new InvalidOperationException("В EXE-файле не найден ресурс VERSIONINFO.");

        var updatedTables = 0;
        foreach (var versionResource in versionResources.OfType<VersionResource>())
        {
            if (versionResource["StringFileInfo"] is not StringFileInfo stringFileInfo) continue;

            foreach (var table in stringFileInfo.Strings.Values)
            {
                table["FileDescription"] = appName;
                table["ProductName"] = appName;
                table["InternalName"] = appName;
                table["OriginalFilename"] = appName + ".exe";
                updatedTables++;
            }

            versionResource.SaveTo(executablePath);
        }

        return updatedTables;
    }

    private static void Validate(string executablePath, string appName)
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
        // An ordinal comparison requires an exact, case-sensitive match for each of the four
        // fields written above.
        if (!string.Equals(versionInfo.FileDescription, appName, StringComparison.Ordinal)
            || !string.Equals(versionInfo.ProductName, appName, StringComparison.Ordinal)
            || !string.Equals(versionInfo.InternalName, appName, StringComparison.Ordinal)
            || !string.Equals(versionInfo.OriginalFilename, appName + ".exe", StringComparison.Ordinal))
            throw new InvalidOperationException("Не удалось проверить новые метаданные EXE-файла.");
    }
}
