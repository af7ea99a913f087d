/*
 * Captures 16 kHz, 16-bit mono audio from a speaker loopback device or a microphone and hands each
 * chunk to AudioChunkAvailable subscribers. Start re-reads the source and device choices from
 * AppState.RuntimeConfig, looks up the device and starts either a WASAPI capture or an
 * AudioPacketCapture; both routes feed OnDataAvailable. In INTERVIEWER mode chunks are gated by
 * peak level; otherwise they are copied and, while session logging is on, buffered and written to
 * a WAV file once a minute's worth of bytes has built up. Stop releases the capture before the
 * final flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio
{
    internal sealed class AudioCaptureManager : IDisposable
    {
        /// <summary>
        /// When set, pins the source: Start ignores the configured source type and
        /// ReloadAudioSourceFromConfig returns at once.
        /// </summary>
        private readonly AudioSourceType? _overrideAudioSource;

        private readonly WaveFormat _waveFormat;

        private readonly int _flushBytesThreshold;

        private MMDeviceEnumerator? _deviceEnumerator;

        private WasapiCapture? _microphoneCapture;

        private WasapiLoopbackCapture? _speakerCapture;

        /// <summary>
        /// Used only when automatic device selection is enabled, in which case the WASAPI capture
        /// fields stay null for that start.
        /// </summary>
        private IAudioPacketCapture? _automaticCapture;

        private WaveFileWriter? _waveWriter;

        private AudioSourceType _audioSource;

        /// <summary>
        /// Each direction keeps a device value and a name; both go to the device lookup, and only
        /// both being blank counts as no selection.
        /// </summary>
        private string _selectedMicrophone;

        private string _selectedMicrophoneName;

        private string _selectedSpeaker;

        private string _selectedSpeakerName;

        private int _bytesSinceLastFlush;

        private readonly List<byte[]> _bufferedChunks = new();


        /// <summary>
        /// Seeds the fields from the given config so CurrentSource and the change check in
        /// ReloadAudioSourceFromConfig have values before the first Start, which re-reads them from
        /// AppState.RuntimeConfig.
        /// </summary>
        public AudioCaptureManager(RuntimeConfiguration config, AudioSourceType? overrideAudioSource = null)
        {
            _overrideAudioSource = overrideAudioSource;
            _audioSource = overrideAudioSource ?? config.AudioSourceType;
            _selectedMicrophone = config.MicrophoneSource;
            _selectedMicrophoneName = config.MicrophoneSourceName;
            _selectedSpeaker = config.SpeakerSource;
            _selectedSpeakerName = config.SpeakerSourceName;
            _waveFormat = new WaveFormat(16000, 16, 1);
            // 16000 samples/s * 1 channel * 16 bits / 8 = 32,000 bytes/s, so the threshold is
            // 32,000 * 60 = 1,920,000 bytes, one minute of audio in this format.
            var bytesPerSecond = _waveFormat.SampleRate * _waveFormat.Channels * _waveFormat.BitsPerSample / 8;
            _flushBytesThreshold = bytesPerSecond * 60;
            _deviceEnumerator = new MMDeviceEnumerator();
        }

        public event Action<byte[]>? AudioChunkAvailable;

        /// <summary>
        /// Raised only for errors reported by the automatic packet capture; errors while starting
        /// are thrown from Start instead.
        /// </summary>
        public event Action<Exception>? Failed;

        public AudioSourceType CurrentSource => _audioSource;


        /// <summary>
        /// Errors whose message chain contains the known range-error text are rethrown as
        /// AudioDeviceAccessException wrapping the original; all others propagate unchanged.
        /// </summary>
        public void Start()
        {
            try
            {
                StartCore();
            }
            catch (Exception ex) when (AudioDeviceAccessException.IsKnownAccessError(ex))
            {
                throw new AudioDeviceAccessException(ex);
            }
        }

        private void StartCore()
        {
            var runtimeConfig = AppState.RuntimeConfig;
            _audioSource = _overrideAudioSource ?? runtimeConfig.AudioSourceType;
            _selectedSpeaker = runtimeConfig.SpeakerSource;
            _selectedSpeakerName = runtimeConfig.SpeakerSourceName;
            _selectedMicrophone = runtimeConfig.MicrophoneSource;
            _selectedMicrophoneName = runtimeConfig.MicrophoneSourceName;

            if (runtimeConfig.LogSessionToWav)
            {
                Directory.CreateDirectory("audio");
                // E.g. a speaker session started at 14:05:09 writes audio/<session
                // id>_speaker_140509.wav under the working directory; source values other than
                // SPEAKER and MICROPHONE get no suffix.
                var suffix = (_overrideAudioSource ?? _audioSource) switch
                {
                    AudioSourceType.SPEAKER => "_speaker",
                    AudioSourceType.MICROPHONE => "_mic",
                    _ => string.Empty
                };
                _waveWriter = new WaveFileWriter(Path.Combine("audio", $"{AppState.SessionId}{suffix}_{DateTime.Now:HHmmss}.wav"), _waveFormat);
            }

            // Loopback capture happens only for the SPEAKER source in ASSISTANT mode; INTERVIEWER
            // mode always takes the microphone branch, and when neither branch applies no capture
            // starts though the stopwatch still does.
            if (AppState.ApplicationMode == ApplicationMode.ASSISTANT && _audioSource == AudioSourceType.SPEAKER)
            {
                var speakerDevice = FindDevice(DataFlow.Render, _selectedSpeaker, _selectedSpeakerName, runtimeConfig.AutomaticAudioDeviceSelectionEnabled);
                if (speakerDevice is null)
                {
                    throw new AudioDeviceUnavailableException(IsDeviceSelectionEmpty(_selectedSpeaker, _selectedSpeakerName)
                        ? "Не выбрано аудиоустройство для динамиков."
                        : "Настроенное аудиоустройство для динамиков недоступно.");
                }

                // With automatic selection the device goes to AudioPacketCapture; otherwise WASAPI
                // is asked to deliver the manager's 16 kHz mono format directly.
                if (runtimeConfig.AutomaticAudioDeviceSelectionEnabled)
                {
                    StartAutomaticCapture(speakerDevice, AudioSourceType.SPEAKER);
                }
                else
                {
                    _speakerCapture = new WasapiLoopbackCapture(speakerDevice)
                    {
                        WaveFormat = _waveFormat
                    };
                    _speakerCapture.DataAvailable += OnDataAvailable;
                    _speakerCapture.StartRecording();
                }
                LogHelper.Log("Started capture from speaker");
            }
            else if (AppState.ApplicationMode == ApplicationMode.INTERVIEWER || _audioSource == AudioSourceType.MICROPHONE)
            {
                var micDevice = FindDevice(DataFlow.Capture, _selectedMicrophone, _selectedMicrophoneName, runtimeConfig.AutomaticAudioDeviceSelectionEnabled);
                if (micDevice is null)
                {
                    throw new AudioDeviceUnavailableException(IsDeviceSelectionEmpty(_selectedMicrophone, _selectedMicrophoneName)
                        ? "Не выбрано аудиоустройство для микрофона."
                        : "Настроенное аудиоустройство для микрофона недоступно.");
                }

                if (runtimeConfig.AutomaticAudioDeviceSelectionEnabled)
                {
                    StartAutomaticCapture(micDevice, AudioSourceType.MICROPHONE);
                }
                else
                {
                    _microphoneCapture = new WasapiCapture(micDevice)
                    {
                        WaveFormat = _waveFormat
                    };
                    _microphoneCapture.DataAvailable += OnDataAvailable;
                    _microphoneCapture.StartRecording();
                }
                LogHelper.Log("Started capture from microphone");
            }

            AppState.Stopwatch.Start();
        }

        /// <summary>
        /// Packets are wrapped in WaveInEventArgs so they take the same path through
        /// OnDataAvailable as WASAPI data, and capture errors surface through this class's Failed
        /// event.
        /// </summary>
        private void StartAutomaticCapture(MMDevice device, AudioSourceType source)
        {
            _automaticCapture = AudioPacketCapture.Create(
                device,
                source,
                new AudioCaptureClock(),
                automaticSelectionEnabled: true);
            _automaticCapture.PacketAvailable += (packet) =>
            {
                OnDataAvailable(
                    this,
                    new WaveInEventArgs(packet.Pcm, packet.Pcm.Length));
            };
            _automaticCapture.Failed += (error) =>
            {
                Failed?.Invoke(error);
            };
            _automaticCapture.Start();
        }

        public void Stop()
        {
            // The field is cleared before disposal; with nothing running Stop does nothing, since
            // every resource is null-checked and nulled after release.
            var automaticCapture = _automaticCapture;
            _automaticCapture = null;
            automaticCapture?.Dispose();

            if (_speakerCapture is not null)
            {
                _speakerCapture.DataAvailable -= OnDataAvailable;
                _speakerCapture.StopRecording();
                _speakerCapture.Dispose();
                _speakerCapture = null;
            }

            if (_microphoneCapture is not null)
            {
                _microphoneCapture.DataAvailable -= OnDataAvailable;
                _microphoneCapture.StopRecording();
                _microphoneCapture.Dispose();
                _microphoneCapture = null;
            }

            // Captures are detached and stopped first, so no chunk arrives after this final flush;
            // disposing the writer then completes the WAV file.
            if (_waveWriter is not null)
            {
                FlushBuffer();
                _waveWriter.Dispose();
                _waveWriter = null;
            }
        }

        public void ReloadAudioSourceFromConfig()
        {
            if (_overrideAudioSource is not null)
                return;

            var runtimeConfig = AppState.RuntimeConfig;
            // The combined SPEAKER_AND_MICROPHONE value keeps the current source for the
            // comparison, so switching the configuration to it without device changes does not
            // restart capture.
            var nextSource = runtimeConfig.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE
                ? _audioSource
                : runtimeConfig.AudioSourceType;

            if (nextSource == _audioSource
                && string.Equals(runtimeConfig.SpeakerSource, _selectedSpeaker, StringComparison.Ordinal)
                && string.Equals(runtimeConfig.SpeakerSourceName, _selectedSpeakerName, StringComparison.Ordinal)
                && string.Equals(runtimeConfig.MicrophoneSource, _selectedMicrophone, StringComparison.Ordinal)
                && string.Equals(runtimeConfig.MicrophoneSourceName, _selectedMicrophoneName, StringComparison.Ordinal))
            {
                return;
            }

            // Stop runs first so the old capture and WAV file are closed before Start opens new
            // ones.
            Stop();
            _audioSource = nextSource;
            _selectedSpeaker = runtimeConfig.SpeakerSource;
            _selectedSpeakerName = runtimeConfig.SpeakerSourceName;
            _selectedMicrophone = runtimeConfig.MicrophoneSource;
            _selectedMicrophoneName = runtimeConfig.MicrophoneSourceName;
            Start();
        }

        public void Dispose()
        {
            Stop();
            _deviceEnumerator?.Dispose();
            _deviceEnumerator = null;
        }

        private MMDevice? FindDevice(DataFlow dataFlow, string selectedDevice, string selectedDeviceName, bool allowDefaultDevice)
        {
            return AudioDeviceService.FindActiveDevice(_deviceEnumerator, dataFlow, selectedDevice, selectedDeviceName, allowDefaultDevice);
        }

        private static bool IsDeviceSelectionEmpty(string selectedDevice, string selectedDeviceName)
        {
            return string.IsNullOrWhiteSpace(selectedDevice) && string.IsNullOrWhiteSpace(selectedDeviceName);
        }

        /// <summary>
        /// Subscribers always receive a new array rather than the capture's buffer; chunks from
        /// INTERVIEWER mode are never added to the WAV log.
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            byte[] data;
            if (AppState.ApplicationMode == ApplicationMode.INTERVIEWER)
            {
                data = GetMicrophoneChunkForInterview(e);
            }
            else
            {
                data = new byte[e.BytesRecorded];
                Buffer.BlockCopy(e.Buffer, 0, data, 0, e.BytesRecorded);
                BufferChunk(data);
            }
            AudioChunkAvailable?.Invoke(data);
        }

        /// <summary>
        /// Finds the largest absolute 16-bit sample, widening to int so -32768 gives 32768, and
        /// returns a same-length copy when that peak exceeds InterviewMicrophoneThreshold, zeros
        /// otherwise. Example: samples 120, -2500, 300 with threshold 2000 pass; with 3000 the
        /// subscriber gets silence.
        /// </summary>
        private static byte[] GetMicrophoneChunkForInterview(WaveInEventArgs e)
        {
            int peak = 0;
            for (var i = 0; i < e.BytesRecorded; i += 2)
            {
                var sample = Math.Abs((int)BitConverter.ToInt16(e.Buffer, i));
                if (sample > peak)
                    peak = sample;
            }

            var data = new byte[e.BytesRecorded];
            if (peak > AppState.RuntimeConfig.InterviewMicrophoneThreshold)
            {
                Buffer.BlockCopy(e.Buffer, 0, data, 0, e.BytesRecorded);
            }

            return data;
        }

        private void BufferChunk(byte[] data)
        {
            // The setting is read per chunk, so buffering follows the live LogSessionToWav value;
            // empty chunks are skipped.
            if (!AppState.RuntimeConfig.LogSessionToWav || _waveWriter is null || data.Length == 0)
                return;

            _bufferedChunks.Add(data);
            _bytesSinceLastFlush += data.Length;
            if (_bytesSinceLastFlush >= _flushBytesThreshold)
                FlushBuffer();
        }

        /// <summary>
        /// Writes chunks in arrival order and flushes the writer before clearing the buffer and
        /// counter; with nothing buffered the file is left untouched.
        /// </summary>
        private void FlushBuffer()
        {
            if (!AppState.RuntimeConfig.LogSessionToWav || _waveWriter is null || _bufferedChunks.Count == 0)
                return;

            foreach (var chunk in _bufferedChunks)
                _waveWriter.Write(chunk, 0, chunk.Length);

            _waveWriter.Flush();
            _bufferedChunks.Clear();
            _bytesSinceLastFlush = 0;
        }
    }
}
