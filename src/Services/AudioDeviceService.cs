/*
 * Enumerates active audio endpoints through NAudio and matches configured devices against them.
 * Every lookup matches the same way: first by an ID equal to the configured ID ignoring case, then
 * by a display name equal to the configured name, or to the ID when no name is configured. A
 * display name is the endpoint's friendly name, falling back to its ID. Every method that creates
 * an enumerator catches exceptions, logs them and returns an empty list, null or the configured
 * value.
 */
using Melvalin.Avalonia.Models;
using NAudio.CoreAudioApi;

namespace Melvalin.Avalonia.Services;

internal static class AudioDeviceService
{
    /// <summary>
    /// These keys match the ones AudioDeviceSelectionService.UpdateStore writes: the ID goes under
    /// the source key and the name under the key plus Name.
    /// </summary>
    private const string MicrophoneSourceKey = "MicrophoneSource";
    private const string MicrophoneSourceNameKey = "MicrophoneSourceName";
    private const string SpeakerSourceKey = "SpeakerSource";
    private const string SpeakerSourceNameKey = "SpeakerSourceName";

    /// <summary>
    /// Lists active endpoints as options. It skips blank IDs, keeps the first of any IDs that
    /// differ only by case, and flags the multimedia default with IsDefault. On failure it returns
    /// an empty array.
    /// </summary>
    public static IReadOnlyList<AudioDeviceOption> GetActiveDevices(DataFlow dataFlow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var defaultDevice = GetDefaultDevice(enumerator, dataFlow);
            // With no default endpoint the ID is empty, and blank IDs are filtered out, so no
            // option is flagged as default.
            var defaultDeviceId = defaultDevice?.ID ?? string.Empty;

            return enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active)
                .Where(d => !string.IsNullOrWhiteSpace(d.ID))
                .GroupBy(d => d.ID, StringComparer.OrdinalIgnoreCase)
                .Select(g => CreateOption(g.First(), defaultDeviceId))
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Log($"AudioDeviceService: failed to enumerate {dataFlow} devices", ex);
            return Array.Empty<AudioDeviceOption>();
        }
    }

    public static void EnsureConfiguredDeviceNames(JsonConfigStore store)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The non-short-circuit | makes the speaker entry get repaired even when the
            // microphone entry already changed, and the store is saved once.
            var changed =
                EnsureConfiguredDeviceName(store, enumerator, DataFlow.Capture, MicrophoneSourceKey, MicrophoneSourceNameKey) |
                EnsureConfiguredDeviceName(store, enumerator, DataFlow.Render, SpeakerSourceKey, SpeakerSourceNameKey);

            if (changed)
                store.Save();
        }
        catch (Exception ex)
        {
            LogHelper.Log("AudioDeviceService: failed to save configured device names", ex);
        }
    }

    /// <summary>
    /// Tries the trimmed value as an ID and then as a display name, because no separate name is
    /// passed. It returns the matched device's ID, or the trimmed value when nothing matches or
    /// enumeration fails; blank input gives an empty string.
    /// </summary>
    public static string ResolveActiveDeviceId(DataFlow dataFlow, string? configuredDevice)
    {
        if (string.IsNullOrWhiteSpace(configuredDevice))
            return string.Empty;

        var configured = configuredDevice.Trim();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var devices = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active);
            return FindDevice(devices, configured, string.Empty)?.ID ?? configured;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"AudioDeviceService: failed to resolve {dataFlow} device '{configured}'", ex);
            return configured;
        }
    }

    /// <summary>
    /// A blank ID and name mean no choice was made, so the multimedia default is returned unless
    /// allowDefaultDevice is false. A null enumerator, no match, or an exception gives null.
    /// </summary>
    public static MMDevice? FindActiveDevice(
        MMDeviceEnumerator? enumerator,
        DataFlow dataFlow,
        string? configuredDeviceId,
        string? configuredDeviceName,
        bool allowDefaultDevice = true)
    {
        if (enumerator == null)
            return null;

        try
        {
            if (string.IsNullOrWhiteSpace(configuredDeviceId) &&
                string.IsNullOrWhiteSpace(configuredDeviceName))
                return allowDefaultDevice ? GetDefaultDevice(enumerator, dataFlow) : null;

            var devices = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active).ToList();
            // At least one value is non-blank here, but the other may still be null. A null ID is
            // treated as empty and a null name stays null.
            return FindDevice(devices, (configuredDeviceId ?? string.Empty).Trim(), configuredDeviceName?.Trim());
        }
        catch (Exception ex)
        {
            LogHelper.Log($"AudioDeviceService: failed to find {dataFlow} device", ex);
            return null;
        }
    }

    /// <summary>
    /// Applies the same matching to options that are already listed. With nothing configured it
    /// returns the option flagged IsDefault. For example, ID "x" with a blank name matches an
    /// option whose ID is "X", or failing that one whose display name is "x".
    /// </summary>
    public static AudioDeviceOption? FindOptionByIdOrName(
        IEnumerable<AudioDeviceOption> devices,
        string? configuredDeviceId,
        string? configuredDeviceName)
    {
        if (string.IsNullOrWhiteSpace(configuredDeviceId) &&
            string.IsNullOrWhiteSpace(configuredDeviceName))
            return devices.FirstOrDefault(d => d.IsDefault);

        // Only one of the two values is known to be non-blank, so a null ID is treated as empty
        // here.
        var normalizedId = (configuredDeviceId ?? string.Empty).Trim();
        var byId = devices.FirstOrDefault(d => string.Equals(d.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
        if (byId != null)
            return byId;

        var name = string.IsNullOrWhiteSpace(configuredDeviceName)
            ? normalizedId
            : configuredDeviceName.Trim();
        return FindByName(devices, name);
    }

    /// <summary>
    /// Repairs one stored entry by finding the active device from the stored ID or name and storing
    /// its exact ID and current display name. The ordinal comparisons mean a difference only in
    /// case is rewritten too, even though matching ignores case. Returns true when either value was
    /// rewritten; a blank or unmatched entry leaves the store untouched.
    /// </summary>
    private static bool EnsureConfiguredDeviceName(
        JsonConfigStore store,
        MMDeviceEnumerator enumerator,
        DataFlow dataFlow,
        string idKey,
        string nameKey)
    {
        var configuredDeviceId = store.GetString(idKey, string.Empty).Trim();
        var configuredDeviceName = store.GetString(nameKey, string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(configuredDeviceId) &&
            string.IsNullOrWhiteSpace(configuredDeviceName))
            return false;

        var devices = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active).ToList();
        var device = FindDevice(devices, configuredDeviceId, configuredDeviceName);
        if (device == null)
            return false;

        var displayName = GetDisplayName(device);
        var changed = false;
        if (!string.Equals(configuredDeviceId, device.ID, StringComparison.Ordinal))
        {
            store.SetString(idKey, device.ID);
            changed = true;
        }

        if (!string.Equals(configuredDeviceName, displayName, StringComparison.Ordinal))
        {
            store.SetString(nameKey, displayName);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// When no name is given, the ID is also tried as a name, so a display name stored in the ID
    /// slot still matches. A name that is still blank after this fallback matches nothing.
    /// </summary>
    private static MMDevice? FindDevice(
        IEnumerable<MMDevice> devices,
        string configuredDeviceId,
        string? configuredDeviceName)
    {
        // Materializes the devices once, so the ID pass and the name pass walk the same items.
        var list = devices as IReadOnlyList<MMDevice> ?? devices.ToList();
        var byId = list.FirstOrDefault(d => string.Equals(d.ID, configuredDeviceId, StringComparison.OrdinalIgnoreCase));
        if (byId != null)
            return byId;

        var name = string.IsNullOrWhiteSpace(configuredDeviceName) ? configuredDeviceId : configuredDeviceName!;
        return FindByName(list, name);
    }

    /// <summary>
    /// Generic so that both MMDevice and AudioDeviceOption sequences can be searched; names compare
    /// ignoring case and the first match wins.
    /// </summary>
    private static TDevice? FindByName<TDevice>(IEnumerable<TDevice> devices, string? name)
        where TDevice : class
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        return devices.FirstOrDefault(device =>
            string.Equals(GetDeviceName(device), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks for a default endpoint first, so a system without one yields null instead of calling
    /// GetDefaultAudioEndpoint.
    /// </summary>
    private static MMDevice? GetDefaultDevice(MMDeviceEnumerator enumerator, DataFlow dataFlow)
    {
        if (!enumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia))
            return null;

        return enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia);
    }

    private static AudioDeviceOption CreateOption(MMDevice device, string defaultDeviceId)
    {
        return new AudioDeviceOption
        {
            Id = device.ID,
            DisplayName = GetDisplayName(device),
            IsDefault = string.Equals(device.ID, defaultDeviceId, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Any type other than the two handled ones gets an empty name, which never equals the
    /// non-blank name that FindByName searches for.
    /// </summary>
    private static string GetDeviceName(object device)
    {
        return device switch
        {
            MMDevice mmDevice => GetDisplayName(mmDevice),
            AudioDeviceOption option => option.DisplayName,
            _ => string.Empty
        };
    }

    private static string GetDisplayName(MMDevice device)
    {
        return !string.IsNullOrWhiteSpace(device.FriendlyName) ? device.FriendlyName : device.ID;
    }
}
