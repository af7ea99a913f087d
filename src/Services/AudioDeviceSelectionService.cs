/*
 * Decides whether automatic audio device choice is on, and applies an automatic choice to the
 * saved config and the live runtime config. The domain gate comes first: outside the two listed
 * domains nothing is stored, raised or logged. Inside them, the config key, which defaults to
 * true, decides whether the choice is written. AutomaticallySelected is raised and the choice is
 * logged even when that key turns storage off.
 */
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class AudioDeviceSelectionService
{
    public const string EnabledConfigKey = "AutomaticAudioDeviceSelectionEnabled";
    public const bool DefaultEnabled = true;

    /// <summary>
    /// Automatic selection is available only for the MELVALIN and VELBEDEX domains, whatever the
    /// config says.
    /// </summary>
    public static bool IsEnabled(Domain domain)
    {
        return domain is Domain.MELVALIN or Domain.VELBEDEX;
    }

    /// <summary>
    /// Both gates must pass; because of short-circuiting, the config value is read only when the
    /// domain allows it.
    /// </summary>
    public static bool IsEnabled(JsonConfigStore store)
    {
        return IsEnabled(ClientDomainSettings.CurrentDomain) && store.GetBool(EnabledConfigKey, DefaultEnabled);
    }

    public static event Action<AudioDeviceSelection>? AutomaticallySelected;

    public static void ApplyAutomaticSelection(AudioDeviceSelection selection)
    {
        if (!IsEnabled(ClientDomainSettings.CurrentDomain))
            return;

        var store = AppState.Config;
        if (IsEnabled(store))
        {
            UpdateStore(store, selection);
            store.Save();
            AppState.RuntimeConfig?.UpdateAudioDevice(selection);
        }
        AutomaticallySelected?.Invoke(selection);
        LogHelper.Log($"[Audio] Automatically selected {selection.Source}: {selection.Name} ({selection.Id})");
    }

    /// <summary>
    /// Writes the device ID under SpeakerSource or MicrophoneSource and its name under the same key
    /// plus Name, which are the keys AudioDeviceService reads. SPEAKER_AND_MICROPHONE, or any other
    /// source, throws.
    /// </summary>
    public static void UpdateStore(JsonConfigStore store, AudioDeviceSelection selection)
    {
        var keyPrefix = selection.Source switch
        {
            AudioSourceType.SPEAKER => "SpeakerSource",
            AudioSourceType.MICROPHONE => "MicrophoneSource",
            _ => throw new ArgumentOutOfRangeException(nameof(selection))
        };

        store.SetString(keyPrefix, selection.Id);
        store.SetString(keyPrefix + "Name", selection.Name);
    }
}
