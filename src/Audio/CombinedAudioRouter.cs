using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Audio;

// Selects one 512-sample frame at a time. Speaker remains the default until a
// fresh microphone phrase passes the quiet gate, and each source graph is
// advanced only once for every frame.
internal sealed class CombinedAudioRouter
{
    public const int FrameSamples = 512;
    // The speaker graph tolerates a barely detectable BLE codec noise floor.
    // The microphone graph needs a quiet gate, but must still carry an unvoiced
    // “th...s” ending through the finer Silero response.
    private const int SpeakerSilenceSamples = 16000 / 2;
    private const int MicrophoneSilenceSamples = 16000 * 3;
    private const byte None = byte.MaxValue;

    private readonly ISourceVoiceActivityDetector _speakerVad;
    private readonly ISourceVoiceActivityDetector _microphoneVad;
    private readonly long _preRollSamples;
    private long _forwardedUntil;
    private long _lastBoundarySample;
    private long _speakerUntil;
    private long _microphoneUntil;
    private bool _speakerHasSelectedAudio;
    private bool _microphoneHasSelectedAudio;
    private AudioSourceType? _lastSelectedAudioSource;
    private AudioSourceType? _lastForwardedSource;
    private AudioSourceType? _lastSpeechSource;
    private AudioSourceType? _selectedSource;
    private readonly SortedDictionary<long, Frame> _frames = new();
    private readonly Queue<SelectedAudioChunk> _phraseBoundaries = new();
    private readonly long[] _receivedUntil = new long[2];
    private readonly long[] _analyzedUntil = new long[2];

    public CombinedAudioRouter(ISourceVoiceActivityDetector speakerVad, ISourceVoiceActivityDetector microphoneVad, int preRollMs)
    {
        _speakerVad = speakerVad;
        _microphoneVad = microphoneVad;
        _preRollSamples = 16000L * Math.Max(0, preRollMs) / 1000;
    }

    public long LateSamples { get; private set; }
    public long OverlapSamples { get; private set; }
    public long MissingSourceFrames { get; private set; }
    public long ForwardedSamples { get; private set; }
    public long PreRollSelectedSamples { get; private set; }
    public long ReplayedSamples { get; private set; }
    public long SourceSwitches { get; private set; }
    public event Action<CombinedAudioDecision>? FrameDecided;
    public event Action<AudioSourceType, long, string>? VadReset;

    public void Add(CapturedAudioPacket packet)
    {
        if (packet.Source is not AudioSourceType.SPEAKER and not AudioSourceType.MICROPHONE || (packet.Pcm.Length & 1) != 0)
            throw new ArgumentException("Expected a single source PCM16 packet", nameof(packet));
        var source = packet.Source == AudioSourceType.SPEAKER ? 0 : 1;
        _receivedUntil[source] = Math.Max(_receivedUntil[source], packet.EndSample);
        var samples = packet.Pcm.Length / 2;
        // Anything before the later of this source's analysis cursor and the forwarded cursor can
        // no longer change a decision, so that prefix is counted as late and dropped. The clamp
        // keeps the count within 0..samples even for packets that lie entirely in the past.
        var late = (int)Math.Clamp(Math.Max(_analyzedUntil[source], _forwardedUntil) - packet.StartSample, 0, samples);
        LateSamples += late;
        for (var offset = late; offset < samples; offset++)
        {
            var sample = packet.StartSample + offset;
            var index = sample / FrameSamples;
            var frameOffset = (int)(sample % FrameSamples);
            var frame = GetFrame(index);
            // The first copy of a sample wins. A repeated sample only raises OverlapSamples and
            // never overwrites PCM already present, so Count[source] cannot exceed FrameSamples.
            if (frame.Present[source][frameOffset]) OverlapSamples++;
            else
            {
                frame.Present[source][frameOffset] = true;
                frame.Pcm[source][frameOffset * 2] = packet.Pcm[offset * 2];
                frame.Pcm[source][frameOffset * 2 + 1] = packet.Pcm[offset * 2 + 1];
                frame.Count[source]++;
            }
        }
    }

    public void ReplayDeviceAudio(CapturedAudioPacket packet, Action<SelectedAudioChunk> emit)
    {
        if (!packet.IsDeviceSwitchReplay || packet.Source is not AudioSourceType.SPEAKER and not AudioSourceType.MICROPHONE ||
            packet.Pcm.Length == 0 || (packet.Pcm.Length & 1) != 0)
            throw new ArgumentException("Expected buffered audio from a newly selected device", nameof(packet));

        FlushThrough(packet.StartSample, emit);
        // A source switch inside one continuous phrase still needs a
        // zero-length source boundary. Do not suppress that boundary only
        // because no silence separated the two source-local phrases.
        if (_lastForwardedSource.HasValue && (_speakerHasSelectedAudio || _microphoneHasSelectedAudio))
            emit(new SelectedAudioChunk(_lastForwardedSource.Value, _forwardedUntil, [], true));
        // A hotplug replay is its own source-local phrase. Do not retain a
        // partial boundary produced by the previous phrase from another source.
        while (_phraseBoundaries.TryPeek(out var buffered) && buffered.StartSample <= packet.EndSample)
            _phraseBoundaries.Dequeue();
        if (_phraseBoundaries.Count == 0) _lastBoundarySample = _forwardedUntil;
        _speakerHasSelectedAudio = false;
        _microphoneHasSelectedAudio = false;

        var source = packet.Source == AudioSourceType.SPEAKER ? 0 : 1;
        ResetVad(source, packet.EndSample, "audio_device_changed");
        foreach (var frame in _frames.Values)
        {
            // The replay supersedes every stale packet and every speaker/microphone
            // ownership assigned while the capture was stopped.
            Array.Clear(frame.Pcm[source]);
            Array.Clear(frame.Present[source]);
            frame.Count[source] = 0;
            frame.Analyzed[source] = false;
            frame.Speech[source] = false;
            frame.Active[source] = false;
            frame.Probability[source] = null;
            for (var offset = 0; offset < frame.Selected.Length; offset++)
                if (frame.Selected[offset] == source) frame.Selected[offset] = None;
        }

        _receivedUntil[source] = packet.EndSample;
        // Rounds down to a frame start, so the frame holding the replay end counts as analyzed
        // from its start. For example, an end of 1300 gives 1024.
        _analyzedUntil[source] = packet.EndSample / FrameSamples * FrameSamples;
        if (source == 0) _speakerUntil = packet.EndSample + SpeakerSilenceSamples;
        else _microphoneUntil = packet.EndSample + MicrophoneSilenceSamples;
        _lastSpeechSource = packet.Source;
        _selectedSource = packet.Source;
        RegisterSelectedAudio(source);
        ReplayedSamples += packet.Pcm.Length / 2;
        EmitPcm(packet.Source, packet.StartSample, packet.Pcm, emit);
    }

    public void Advance(long nowSample, Action<SelectedAudioChunk> emit)
    {
        AnalyzePendingFrames(nowSample);
        // Keep a full-frame current-utterance preroll so onset is not clipped.
        var ready = Math.Max(0, nowSample - _preRollSamples - FrameSamples);
        FlushThrough(ready / FrameSamples * FrameSamples, emit);
    }

    private void AnalyzePendingFrames(long nowSample)
    {
        foreach (var (index, frame) in _frames)
        {
            // Keys are immutable here; dictionary values may be updated below.
            var start = index * FrameSamples;
            var end = start + FrameSamples;
            // Frames that have already been forwarded are skipped, since their assignment can no
            // longer be emitted.
            if (end <= _forwardedUntil) continue;
            // Expiry is checked before this frame is analyzed, so that a phrase ending before this
            // frame queues its boundary ahead of any new onset inside the frame.
            FinalizeExpired(start);

            var readyA = IsReady(frame, end, nowSample, 0);
            var readyB = IsReady(frame, end, nowSample, 1);
            if (!readyA && !readyB) continue;
            if (!frame.MissingCounted && (frame.Count[0] != FrameSamples || frame.Count[1] != FrameSamples))
            {
                MissingSourceFrames++;
                frame.MissingCounted = true;
            }

            var startedA = readyA && Analyze(frame, start, end, 0);
            var startedB = readyB && Analyze(frame, start, end, 1);
            // Speaker speech while the microphone holds the selection is treated as a speaker
            // onset that pulls back its own pre-roll.
            var immediateMicrophone = frame.Speech[0] && _selectedSource == AudioSourceType.MICROPHONE;
            // A microphone frame counts as a resumption only on a fresh microphone onset, or when
            // the previous speech came from the speaker. This stops continued microphone speech
            // from re-reaching into pre-roll on every frame.
            var microphoneResumption = frame.Speech[1] && !frame.Speech[0] &&
                                       (startedB || _lastSpeechSource != AudioSourceType.MICROPHONE);

            var selected = SelectSource(frame, start);
            UpdateSelectedSource(selected, start);
            // A live frame may already have an idempotent prefix assigned by an
            // immediate microphone phrase. Do not assign again or double-count it.
            var startOffset = (int)Math.Max(0, _forwardedUntil - start);
            var assigned = false;
            for (var offset = startOffset; offset < FrameSamples; offset++)
            {
                frame.Selected[offset] = selected != None && frame.Present[selected][offset]
                    ? selected
                    : None;
                assigned |= frame.Selected[offset] != None;
            }
            if (assigned) RegisterSelectedAudio(selected);
            if (immediateMicrophone) SelectPendingPreRoll(start, 0);
            else if (microphoneResumption) SelectPendingPreRoll(start, 1);

            FrameDecided?.Invoke(new CombinedAudioDecision(
                start, nowSample, readyA, readyB, frame.Count[0], frame.Count[1],
                frame.Probability[0], frame.Probability[1], frame.Speech[0], frame.Speech[1],
                frame.Active[0], frame.Active[1], startedA, startedB,
                (selected != None ? (selected == 0 ? AudioSourceType.SPEAKER : AudioSourceType.MICROPHONE) : null),
                _lastForwardedSource,
                _speakerUntil, _microphoneUntil, _forwardedUntil, PreRollSelectedSamples,
                ReplayedSamples, LateSamples, OverlapSamples));
            FinalizeExpired(end);
        }
        FinalizeExpired(nowSample);
    }

    public void Complete(long nowSample, Action<SelectedAudioChunk> emit)
    {
        var receivedEnd = Math.Max(_receivedUntil[0], _receivedUntil[1]);
        // Adding one frame past the latest received sample ensures every partially filled frame
        // passes IsReady and is flushed.
        var completionSample = Math.Max(nowSample, receivedEnd) + FrameSamples;
        AnalyzePendingFrames(completionSample);
        FlushThrough(completionSample, emit);

        // Two independent VAD graphs can retain different buffered ends. Emit an
        // explicit zero-length boundary so two nearby phrases stay separate even
        // when one gate reports a gap immediately and the other after a short pause.
        if (_lastSelectedAudioSource is AudioSourceType.SPEAKER ? _speakerHasSelectedAudio :
            _lastSelectedAudioSource is AudioSourceType.MICROPHONE && _microphoneHasSelectedAudio)
            emit(new SelectedAudioChunk(_lastSelectedAudioSource.Value, Math.Max(nowSample, _forwardedUntil), [], true));

        _speakerHasSelectedAudio = false;
        _microphoneHasSelectedAudio = false;
        _speakerUntil = 0;
        _microphoneUntil = 0;
        _lastSpeechSource = null;
        _selectedSource = null;
    }

    private bool IsReady(Frame frame, long end, long nowSample, int source) =>
        !frame.Analyzed[source] && frame.Count[source] != 0 &&
        (_receivedUntil[source] >= end || nowSample - _receivedUntil[source] >= FrameSamples);

    private bool Analyze(Frame frame, long start, long end, int source)
    {
        var vad = source == 0 ? _speakerVad : _microphoneVad;
        // A jump of two or more frames past the last analyzed end means the detector's internal
        // history no longer matches the audio, so it is reset.
        if (start - _analyzedUntil[source] >= FrameSamples * 2)
            ResetVad(source, start, "capture_gap");
        var wasActive = (source == 0 ? _speakerUntil : _microphoneUntil) > start;
        var hasSpeech = vad.HasSpeech(frame.Pcm[source]);
        frame.Probability[source] = vad.LastSpeechProbability;
        if (hasSpeech)
        {
            if (source == 0) _speakerUntil = end + SpeakerSilenceSamples;
            else _microphoneUntil = end + MicrophoneSilenceSamples;
        }
        frame.Analyzed[source] = true;
        frame.Speech[source] = hasSpeech;
        frame.Active[source] = wasActive || hasSpeech;
        _analyzedUntil[source] = end;
        // Returns true only on an onset, meaning speech while this source was not already inside
        // its hold window.
        return hasSpeech && !wasActive;
    }

    private byte SelectSource(Frame frame, long start)
    {
        if (frame.Speech[0])
        {
            _lastSpeechSource = AudioSourceType.SPEAKER;
            return 0;
        }
        if (frame.Speech[1])
        {
            _lastSpeechSource = AudioSourceType.MICROPHONE;
            return 1;
        }

        // A microphone response tail may be codec-silent after Silero reaches its
        // lower quiet threshold. Keep it one bounded final syllable only when
        // actual microphone source audio exists.
        if (_lastSpeechSource == AudioSourceType.MICROPHONE && _microphoneUntil > start)
            return frame.Count[1] > 0 ? (byte)1 : None;
        return frame.Count[0] > 0 ? (byte)0 : None;
    }

    private void UpdateSelectedSource(byte selected, long sample)
    {
        if (selected == None) return;
        var source = selected == 0 ? AudioSourceType.SPEAKER : AudioSourceType.MICROPHONE;
        if (_selectedSource == null)
        {
            _selectedSource = source;
            return;
        }
        if (_selectedSource == source) return;

        // Clear only the losing source accumulator. The winner must retain and
        // continue its own path, otherwise it is analyzed as a brand-new phrase
        // after a switch and can cut the phrase at the first pause.
        if (_selectedSource == AudioSourceType.SPEAKER)
        {
            ResetVad(0, sample, "source_switch_to_microphone");
            _speakerUntil = 0;
            _speakerHasSelectedAudio = false;
        }
        else
        {
            ResetVad(1, sample, "source_switch_to_speaker");
            _microphoneUntil = 0;
            _microphoneHasSelectedAudio = false;
        }
        _selectedSource = source;
    }

    private void SelectPendingPreRoll(long onset, byte source)
    {
        // The pre-roll never reaches behind the forwarded cursor or the last phrase boundary. A
        // lead-in therefore cannot cross into audio already emitted or into the previous phrase.
        var pending = Math.Max(Math.Max(_forwardedUntil, _lastBoundarySample), onset - _preRollSamples);
        while (pending < onset)
        {
            var index = pending / FrameSamples;
            var frameStart = index * FrameSamples;
            // The last frame is truncated at the onset. Samples from the onset onward already
            // belong to the frame decision.
            var frameEnd = Math.Min(frameStart + FrameSamples, onset);
            if (_frames.TryGetValue(index, out var frame))
            {
                // The microphone preroll must not reclaim frames the speaker
                // path already committed. A speaker onset legitimately rewrites
                // its own two-frame VAD rollback, including any overlap frame.
                if (source == 0 || !frame.Speech[0])
                    for (var sample = (int)(pending - frameStart); sample < frameEnd - frameStart; sample++)
                    if (frame.Present[source][sample] && frame.Selected[sample] != source)
                    {
                        PreRollSelectedSamples++;
                        frame.Selected[sample] = source;
                    }
            }
            pending = frameEnd;
        }
    }

    private void FlushThrough(long end, Action<SelectedAudioChunk> emit)
    {
        while (_phraseBoundaries.TryPeek(out var boundary) && boundary.StartSample <= end)
        {
            // Audio up to the boundary is emitted before the zero-length marker, so markers always
            // fall between the samples of their phrases.
            SendFramesThrough(boundary.StartSample, emit);
            _forwardedUntil = Math.Max(_forwardedUntil, boundary.StartSample);
            emit(_phraseBoundaries.Dequeue());
        }
        SendFramesThrough(end, emit);
    }

    private void SendFramesThrough(long end, Action<SelectedAudioChunk> emit)
    {
        foreach (var (index, frame) in _frames)
        {
            var start = index * FrameSamples;
            if (start >= end) break;
            var offset = (int)Math.Clamp(_forwardedUntil - start, 0, FrameSamples);
            var max = (int)Math.Min(end - start, FrameSamples);
            while (offset < max)
            {
                var source = frame.Selected[offset];
                var first = offset++;
                while (offset < max && frame.Selected[offset] == source) offset++;
                if (source == None) continue;
                var bytes = new byte[(offset - first) * 2];
                Buffer.BlockCopy(frame.Pcm[source], first * 2, bytes, 0, bytes.Length);
                EmitPcm(source == 0 ? AudioSourceType.SPEAKER : AudioSourceType.MICROPHONE,
                    start + first, bytes, emit);
            }
        }
        // Only frames that lie wholly below the flush end are removed. A partly flushed frame
        // stays and resumes at the forwarded cursor.
        foreach (var index in _frames.Keys.TakeWhile(index => (index + 1) * FrameSamples <= end).ToArray())
            _frames.Remove(index);
    }

    private void EmitPcm(AudioSourceType source, long startSample, byte[] pcm, Action<SelectedAudioChunk> emit)
    {
        // Only genuine A→B handoffs represent source switches.
        if (_lastForwardedSource is not null && !_lastForwardedSource.Equals(source)) SourceSwitches++;
        _lastForwardedSource = source;
        var chunk = new SelectedAudioChunk(source, startSample, pcm, false);
        ForwardedSamples += pcm.Length / 2;
        _forwardedUntil = Math.Max(_forwardedUntil, chunk.EndSample);
        emit(chunk);
    }

    private void RegisterSelectedAudio(int source)
    {
        _lastSelectedAudioSource = source == 0 ? AudioSourceType.SPEAKER : AudioSourceType.MICROPHONE;
        // Selected audio counts toward a phrase only while that source's hold window is open.
        // Audio without open speech never triggers a boundary.
        if (source == 0 && _speakerUntil > 0) _speakerHasSelectedAudio = true;
        if (source == 1 && _microphoneUntil > 0) _microphoneHasSelectedAudio = true;
    }

    private void FinalizeExpired(long sample)
    {
        // A value of 0 means no window is open. Both hold deadlines are always positive once set,
        // because they are a frame end plus a positive hold.
        if (_speakerUntil > 0 && _speakerUntil <= sample)
        {
            // Also idle the other source. Its bounded pre-roll must be local to
            // this speech event, not inherited by a subset of later frames.
            if (_receivedUntil[1] > 0 && _microphoneUntil <= sample)
                ResetVad(1, sample, "speaker_phrase_ended");
            // Keep one short response tail after the phrase has ended.
            if (_speakerHasSelectedAudio && (_lastSelectedAudioSource == AudioSourceType.SPEAKER || _microphoneUntil == 0))
            {
                // The boundary is tagged with whichever source was selected last, so a speaker
                // phrase that ends during microphone audio closes under the microphone.
                QueueBoundary(_lastSelectedAudioSource.GetValueOrDefault(), _speakerUntil, sample);
                // A longer microphone tail keeps ownership of later audio. A brief
                // pre-roll assigned to this speaker prefix must not be extended into
                // that tail by the microphone's later boundary flush.
                if (_microphoneUntil == 0) _microphoneHasSelectedAudio = false;
            }
            _speakerHasSelectedAudio = false;
            _speakerUntil = 0;
        }
        if (_microphoneUntil > 0 && _microphoneUntil <= sample)
        {
            if (_microphoneHasSelectedAudio && _lastSelectedAudioSource == AudioSourceType.MICROPHONE)
                QueueBoundary(AudioSourceType.MICROPHONE, _microphoneUntil, sample);
            _microphoneHasSelectedAudio = false;
            _microphoneUntil = 0;
            // Clearing this releases the microphone tail rule in SelectSource, so later quiet
            // frames fall back to the speaker.
            if (_lastSpeechSource == AudioSourceType.MICROPHONE) _lastSpeechSource = null;
        }
    }

    private void QueueBoundary(AudioSourceType source, long expiresAt, long sample)
    {
        // The expiration itself is silence, not a speech frame. Round up at the
        // first silent Silero frame, then idempotently flush fully analyzed
        // source windows before this authoritative zero-length boundary.
        var expiry = (expiresAt + FrameSamples - 1) / FrameSamples * FrameSamples;
        // Keep boundaries monotonic even when delayed VAD expiry is discovered
        // after a shorter source phrase's boundary.
        var onset = Math.Min(sample, expiry);
        // Boundaries are non-decreasing and never placed before forwarded audio, which keeps the
        // FIFO queue ordered for FlushThrough.
        _lastBoundarySample = Math.Max(onset, Math.Max(_forwardedUntil, _lastBoundarySample));
        _phraseBoundaries.Enqueue(new SelectedAudioChunk(
            source, _lastBoundarySample, [], true));
    }

    private Frame GetFrame(long index)
    {
        if (!_frames.TryGetValue(index, out var frame))
        {
            frame = new Frame();
            _frames.Add(index, frame);
        }
        return frame;
    }

    private void ResetVad(int source, long sample, string reason)
    {
        (source == 0 ? _speakerVad : _microphoneVad).Reset();
        VadReset?.Invoke(source == 0 ? AudioSourceType.SPEAKER : AudioSourceType.MICROPHONE, sample, reason);
    }

    private sealed class Frame
    {
        public byte[][] Pcm { get; } = [new byte[FrameSamples * 2], new byte[FrameSamples * 2]];
        public bool[][] Present { get; } = [new bool[FrameSamples], new bool[FrameSamples]];
        public int[] Count { get; } = new int[2];
        public bool[] Analyzed { get; } = new bool[2];
        public bool[] Speech { get; } = new bool[2];
        public bool MissingCounted { get; set; }
        public float?[] Probability { get; } = new float?[2];
        public bool[] Active { get; } = new bool[2];
        /// <summary>
        /// Every sample starts unassigned. This value is byte.MaxValue, which can never equal a
        /// source index of 0 or 1.
        /// </summary>
        public byte[] Selected { get; } = Fill(new byte[FrameSamples], None);
        private static byte[] Fill(byte[] bytes, byte value) { Array.Fill(bytes, value); return bytes; }
    }
}
