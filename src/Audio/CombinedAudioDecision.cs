/*
 * Declares an immutable positional record that groups, for each source, readiness, present-sample
 * counts, speech probabilities and speech, activity and onset flags, together with selection state
 * and long sample counters.
 */
using System.Collections.Concurrent;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

/// <summary>
/// The probabilities and both source fields are nullable, so a snapshot can hold no value for them.
/// </summary>
internal sealed record CombinedAudioDecision(
    long StartSample,
    long NowSample,
    bool SpeakerReady,
    bool MicrophoneReady,
    int SpeakerPresentSamples,
    int MicrophonePresentSamples,
    float? SpeakerProbability,
    float? MicrophoneProbability,
    bool SpeakerSpeech,
    bool MicrophoneSpeech,
    bool SpeakerActive,
    bool MicrophoneActive,
    bool SpeakerOnset,
    bool MicrophoneOnset,
    AudioSourceType? SelectedSource,
    AudioSourceType? LastForwardedSource,
    long SpeakerUntil,
    long MicrophoneUntil,
    long ForwardedUntil,
    long PreRollSelectedSamples,
    long ReplayedSamples,
    long LateSamples,
    long OverlapSamples);
