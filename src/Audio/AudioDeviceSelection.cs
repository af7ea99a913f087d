/*
 * Immutable record of the chosen audio device for one source type.
 */
namespace Melvalin.Avalonia.Audio;

internal sealed record AudioDeviceSelection(Models.AudioSourceType Source, string Id, string Name);
