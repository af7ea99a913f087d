using System.Management;
using System.Runtime.Versioning;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils;

internal static partial class ComputerDataUtils
{
    private static readonly string[] VirtualMachineMarkers =
    [
        "VMware", "VirtualBox", "Hyper-V", "Virtual Machine", "QEMU", "KVM", "Xen", "Parallels", "Bochs"
    ];

    /// <summary>
    /// The first non-blank value of the property in the WMI query's results, trimmed, or "N/A"
    /// when there is none, off Windows, or when the query fails (the failure is logged with the
    /// description).
    /// </summary>
    public static string QueryFirstValue(string query, string propertyName, string description)
    {
        if (!OperatingSystem.IsWindows())
            return NotAvailable;

        try
        {
            return QueryValues(query, propertyName).FirstOrDefault() ?? NotAvailable;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[SystemInfo] {description} query failed: {ex.Message}", ex);
            return NotAvailable;
        }
    }

    /// <summary>
    /// The hypervisor's name when the computer system's manufacturer or model names one, else null.
    /// </summary>
    public static string? GetVirtualMachineType()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            var descriptions = QueryValues("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Manufacturer")
                .Concat(QueryValues("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Model"));
            return descriptions
                .Select(text => VirtualMachineMarkers.FirstOrDefault(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(marker => marker != null);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[SystemInfo] VM query failed: {ex.Message}", ex);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<string> QueryValues(string query, string propertyName)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>()
            .Select(item => item[propertyName]?.ToString()?.Trim())
            .Where(value => !string.IsNullOrEmpty(value))
            .Select(value => value!)
            .ToList();
    }
}
