/*
 * Holds the most recent stretch of raw PCM in a fixed circular byte array and returns it, oldest
 * byte first, as a complete WAV file in the buffer's format. Writers and the snapshot reader share
 * one lock, so a snapshot never sees a half-written span.
 */
using NAudio.Wave;
using System;
using System.IO;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioRingBuffer
{
    private readonly WaveFormat      _format;
    private readonly byte[]          _buffer;
    private          int             _writePosition;
    private          bool            _filled;
    private readonly object          _sync = new();

    public AudioRingBuffer(WaveFormat format, TimeSpan duration)
    {
        _format = format;
        var bytesPerSecond = format.SampleRate * format.Channels * format.BitsPerSample / 8;
        // Capacity is never less than one second; for 16 kHz mono 16-bit audio that is 32,000
        // bytes even when duration is 0.5 s.
        _buffer = new byte[Math.Max(bytesPerSecond, (int)(bytesPerSecond * duration.TotalSeconds))];
    }

    public void AddSamples(byte[] data, int offset, int count)
    {
        if (data.Length == 0 || count <= 0)
            return;
        lock (_sync)
        {
            for (var i = 0; i < count; i++)
            {
                _buffer[_writePosition] = data[offset + i];
                _writePosition = (_writePosition + 1) % _buffer.Length;
                // Once the write position wraps back to zero the whole array holds valid data, and
                // from then on every write overwrites the oldest byte.
                if (_writePosition == 0)
                    _filled = true;
            }
        }
    }

    public byte[] GetLastDurationWav()
    {
        byte[] pcm;
        lock (_sync)
        {
            // Before the first wrap only the bytes up to the write position are valid, so the
            // snapshot is shorter than the buffer.
            pcm = new byte[_filled ? _buffer.Length : _writePosition];
            if (_filled)
            {
                // After a wrap the oldest byte sits at the write position, so the tail of the
                // array is copied first and the head is appended after it.
                Buffer.BlockCopy(_buffer, _writePosition, pcm, 0, _buffer.Length - _writePosition);
                Buffer.BlockCopy(_buffer, 0, pcm, _buffer.Length - _writePosition, _writePosition);
            }
            else
                Buffer.BlockCopy(_buffer, 0, pcm, 0, _writePosition);
        }
        // The WAV header is written outside the lock, because only the copied pcm array is needed
        // from this point on.
        using var output = new MemoryStream();
        using (var writer = new WaveFileWriter(output, _format))
            writer.Write(pcm, 0, pcm.Length);
        return output.ToArray();
    }
}
