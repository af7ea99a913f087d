/*
 * Defines a per-buffer speech decision whose default members report no probability and reset
 * nothing, so an implementer needs only HasSpeech. The Silero implementation converts the first
 * 512 samples to floats, runs the ONNX model at 16 kHz, keeps the probability and reports speech
 * when it is above 0.5. Reset clears the model's internal state and the stored probability.
 */
using VadDetector;

namespace Melvalin.Avalonia.Audio;

internal interface ISourceVoiceActivityDetector
{
    bool HasSpeech(byte[] pcm);
    float? LastSpeechProbability => null;
    void Reset() { }
}

internal sealed class SourceVoiceActivityDetector
    : ISourceVoiceActivityDetector, IDisposable
{
    private readonly SileroVadOnnxModel _model;
    public float? LastSpeechProbability { get; private set; }

    /// <summary>
    /// Reused on every call. 512 samples need at least 1024 bytes of pcm; any bytes beyond that are
    /// ignored.
    /// </summary>
    private readonly float[] _samples = new float[512];

    public SourceVoiceActivityDetector(string modelPath)
    {
        // The session uses one thread, sequential execution and no spinning. The options are
        // disposed once the model has been built.
        using var options = new Microsoft.ML.OnnxRuntime.SessionOptions();
        options.IntraOpNumThreads = 1;
        options.InterOpNumThreads = 1;
        options.ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL;
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        _model = new SileroVadOnnxModel(modelPath, options);
    }

    public bool HasSpeech(byte[] pcm)
    {
        for (int index = 0; index < _samples.Length; index++)
            _samples[index] = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
                pcm.AsSpan(index * sizeof(short), sizeof(short))) / 32768f;

        // The model's recurrent state carries over between calls until Reset is called.
        float[] output = _model.Call(_samples, 16_000);
        LastSpeechProbability = output[0];
        // A probability of exactly 0.5 does not count as speech.
        return LastSpeechProbability.Value > 0.50f;
    }

    public void Dispose() => _model.Dispose();

    public void Reset()
    {
        _model.ResetStates();
        LastSpeechProbability = null;
    }
}
