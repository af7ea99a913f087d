/*
 * Reads hardware identifiers through WMI on Windows and turns them into a keyed machine ID.
 * CollectFingerprintAsync runs the queries on a pool thread at lowered priority and returns a
 * fingerprint; on other systems it returns N/A for every value without querying.
 * CreateProtectedSystemId then normalizes the motherboard, processor and UUID values into a
 * length-prefixed payload. It hashes that payload with HMAC-SHA256 under a caller-supplied key.
 * Virtual machine detection follows the same Windows-only, lower-priority pattern.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils;

internal sealed record ComputerFingerprint(
    string MotherboardSerial,
    string ProcessorId,
    string DiskSerialNumber,
    string SystemUuid,
    string? VirtualMachineType)
{
    /// <summary>
    /// A non-empty VM type string counts as detection; null or whitespace means none was found.
    /// </summary>
    public bool VmDetected => !string.IsNullOrWhiteSpace(VirtualMachineType);
}

internal static partial class ComputerDataUtils
{
    /// <summary>
    /// Marks a value that could not be read. The presence checks below compare against it
    /// case-insensitively and treat it as absent.
    /// </summary>
    private const string NotAvailable = "N/A";

    public static Task<ComputerFingerprint> CollectFingerprintAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            LogHelper.Log("[SystemInfo] WMI fingerprint skipped: OS is not Windows");
            return Task.FromResult(new ComputerFingerprint(
                NotAvailable,
                NotAvailable,
                NotAvailable,
                NotAvailable,
                VirtualMachineType: null));
        }

        // Task.Run moves the five queries off the calling thread, and each of them runs at lowered
        // priority for the duration.
        return Task.Run(() => RunWithLowerPriority(() =>
        {
            var sw = Stopwatch.StartNew();
            var fingerprint = new ComputerFingerprint(
                GetMotherboardSerial(),
                GetProcessorId(),
                GetDiskSerialNumber(),
                GetSystemUuid(),
                GetVirtualMachineType());
            sw.Stop();

            // Only whether each value is present is logged, never the identifiers themselves.
            LogHelper.Log(
                "[SystemInfo] WMI fingerprint collected " +
                $"in {sw.ElapsedMilliseconds} ms. " +
                $"mb={HasValue(fingerprint.MotherboardSerial)}, " +
                $"cpu={HasValue(fingerprint.ProcessorId)}, " +
                $"disk={HasValue(fingerprint.DiskSerialNumber)}, " +
                $"uuid={HasValue(fingerprint.SystemUuid)}, " +
                $"vmDetected={fingerprint.VmDetected}, " +
                $"vmType={fingerprint.VirtualMachineType ?? "none"}");

            return fingerprint;
        }));
    }

    public static string GetMotherboardSerial()
    {
        return QueryFirstValue(
            "SELECT SerialNumber FROM Win32_BaseBoard",
            "SerialNumber",
            "Motherboard serial");
    }

    public static string GetProcessorId()
    {
        return QueryFirstValue(
            "SELECT ProcessorId FROM Win32_Processor",
            "ProcessorId",
            "Processor id");
    }

    public static string GetDiskSerialNumber()
    {
        return QueryFirstValue(
            "SELECT SerialNumber FROM Win32_DiskDrive",
            "SerialNumber",
            "Disk serial");
    }

    public static string GetSystemUuid()
    {
        return QueryFirstValue(
            "SELECT UUID FROM Win32_ComputerSystemProduct",
            "UUID",
            "System UUID");
    }

    public static string? CreateProtectedSystemId(ComputerFingerprint fingerprint, string secretKey)
    {
        // Null is returned instead of a hash when there is no key, or when none of the three
        // hashed values was read. This way machines with nothing readable do not all share one ID.
        if (fingerprint == null ||
            string.IsNullOrWhiteSpace(secretKey) ||
            !HasAnyHardwareValue(fingerprint))
        {
            return null;
        }

        // Each part is name:length:value, one per line. With motherboard " ab12 " and nothing else
        // readable, the lines are "mb:4:AB12", "cpu:3:N/A" and "uuid:3:N/A".
        var payload = string.Join(
            '\n',
            FormatFingerprintPart("mb", fingerprint.MotherboardSerial),
            FormatFingerprintPart("cpu", fingerprint.ProcessorId),
            FormatFingerprintPart("uuid", fingerprint.SystemUuid));

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));

        // The 32-byte digest becomes a 64-character lowercase hex string.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool IsRunningInVirtualMachine()
    {
        if (!OperatingSystem.IsWindows())
        {
            LogHelper.Log("[SystemInfo] VM detection skipped: OS is not Windows");
            return false;
        }

        var vmType = GetVirtualMachineType();
        LogHelper.Log(vmType == null
            ? "[SystemInfo] VM detection: physical machine"
            : $"[SystemInfo] VM detection: virtual machine detected ({vmType})");

        return vmType != null;
    }

    public static Task<bool> IsRunningInVirtualMachineAsync()
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(false);

        // The synchronous check runs on a pool thread at lowered priority. The Windows test is
        // repeated here, so other systems get a completed false task without the skip being
        // logged.
        return Task.Run(() => RunWithLowerPriority(IsRunningInVirtualMachine));
    }

    private static string HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, NotAvailable, StringComparison.OrdinalIgnoreCase)
            ? "present"
            : "missing";
    }

    private static bool HasAnyHardwareValue(ComputerFingerprint fingerprint)
    {
        return IsHardwareValuePresent(fingerprint.MotherboardSerial) ||
               IsHardwareValuePresent(fingerprint.ProcessorId) ||
               IsHardwareValuePresent(fingerprint.SystemUuid);
    }

    private static bool IsHardwareValuePresent(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value.Trim(), NotAvailable, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatFingerprintPart(string name, string? value)
    {
        var normalizedValue = NormalizeFingerprintValue(value);
        // The length prefix keeps part boundaries unambiguous even if a value contains a colon or
        // a newline.
        return $"{name}:{normalizedValue.Length}:{normalizedValue}";
    }

    private static string NormalizeFingerprintValue(string? value)
    {
        // Trimming and upper-casing make the hash independent of surrounding spaces and letter
        // case, and absent values become N/A.
        return IsHardwareValuePresent(value)
            ? value!.Trim().ToUpperInvariant()
            : NotAvailable;
    }

    private static T RunWithLowerPriority<T>(Func<T> action)
    {
        var thread = Thread.CurrentThread;
        // The Normal default is never written back, because restoring happens only when
        // priorityChanged was set, and that needs the read to have succeeded.
        var previousPriority = ThreadPriority.Normal;
        var priorityChanged = false;

        try
        {
            previousPriority = thread.Priority;
            thread.Priority = ThreadPriority.BelowNormal;
            priorityChanged = true;
        }
        catch
        {
            // Thread priority control may be unavailable on some platforms.
        }

        try
        {
            return action();
        }
        finally
        {
            // The pool thread is handed back at its previous priority, so later work queued on it
            // is not slowed.
            if (priorityChanged)
            {
                try
                {
                    thread.Priority = previousPriority;
                }
                catch
                {
                    // Restoring priority is best-effort.
                }
            }
        }
    }
}
