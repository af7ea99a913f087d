/*
 * Applies automatic gain to 16-bit little-endian PCM in place, one buffer per call. Each call
 * measures the buffer's RMS and peak and computes a target gain that would bring the RMS to 0.16
 * of full scale. That target is clamped to the configured range and capped so the peak stays at
 * 0.95 of full scale. Gain cuts take effect at once, while increases move toward the target along
 * an exponential curve with a 0.15 s time constant. The gain is ramped linearly across the
 * samples, and because it persists between calls, each stream needs its own instance fed in order.
 */
using System.Buffers.Binary;

namespace Melvalin.Avalonia.Audio;

internal sealed class MicrophoneAutomaticGainControl
{
    private const double FullScale = 32768.0;
    private const double TargetRms = 0.16;
    private const double SpeechFloorRms = 0.003;
    private const double MinimumGain = 0.5;
    private const double LimiterPeak = 0.95;
    private const double GainIncreaseTimeSeconds = 0.15;

    private readonly int _sampleRate;
    private readonly int _channelCount;
    private readonly double _maximumGain;
    /// <summary>
    /// Starts at unity and carries over from one buffer to the next.
    /// </summary>
    private double _gain = 1.0;

    public MicrophoneAutomaticGainControl(int sampleRate, int channelCount, double maximumGain)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channelCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(channelCount));
        // Requiring at least 1.0 keeps the clamp range of 0.5 to the maximum non-empty.
        if (!double.IsFinite(maximumGain) || maximumGain < 1.0)
            throw new ArgumentOutOfRangeException(nameof(maximumGain));

        _sampleRate = sampleRate;
        _channelCount = channelCount;
        _maximumGain = maximumGain;
    }

    public void ProcessPcm16(byte[] buffer, int byteCount)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (byteCount < 0 || byteCount > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(byteCount));

        // A trailing odd byte is left untouched.
        int aligned = byteCount - (byteCount % sizeof(short));
        if (aligned == 0)
            return;

        int sampleCount = aligned / sizeof(short);
        double sumSquares = 0.0;
        int peak = 0;
        for (int offset = 0; offset < aligned; offset += sizeof(short))
        {
            short sample = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(offset, sizeof(short)));
            int absolute = Math.Abs((int)sample);
            peak = Math.Max(peak, absolute);
            sumSquares += (double)sample * sample;
        }

        // An all-zero buffer leaves both the data and the stored gain unchanged.
        if (peak == 0)
            return;

        double rms = Math.Sqrt(sumSquares / sampleCount) / FullScale;
        // Example: an RMS of 0.04 gives a target of 4, cut to the maximum if that is lower. Below
        // an RMS of 0.003 the current gain is kept, so near-silence does not drive the gain up.
        double targetGain = rms >= SpeechFloorRms
            ? Math.Clamp(TargetRms / rms, MinimumGain, _maximumGain)
            : _gain;
        // Example: a peak of 16384 caps the gain at 32767 × 0.95 / 16384 ≈ 1.9.
        double peakLimit = short.MaxValue * LimiterPeak / peak;
        targetGain = Math.Min(targetGain, peakLimit);

        double startGain = _gain;
        // A cut also becomes the ramp start, so the step is zero and the whole buffer uses the new
        // gain.
        if (targetGain < _gain)
        {
            _gain = targetGain;
            startGain = targetGain;
        }
        else
        {
            // Example: 480 stereo samples at 48 kHz are 240 frames, or 0.005 s, so the gain moves
            // about 3.3% of the way to the target.
            double frames = sampleCount / (double)_channelCount;
            double elapsedSeconds = frames / _sampleRate;
            double amount = 1.0 - Math.Exp(-elapsedSeconds / GainIncreaseTimeSeconds);
            _gain += (targetGain - _gain) * amount;
        }

        // The last sample gets startGain plus (n−1) steps, which is just under the stored gain.
        double step = (_gain - startGain) / sampleCount;
        double gain = startGain;
        for (int offset = 0; offset < aligned; offset += sizeof(short))
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(offset, sizeof(short))) * gain;
            int value = (int)Math.Round(sample);
            // The clamp keeps rounded results within the 16-bit range.
            value = Math.Clamp(value, short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(offset, sizeof(short)), (short)value);
            gain += step;
        }
    }
}
