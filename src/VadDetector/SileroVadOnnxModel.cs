/*
 * Wraps an ONNX Runtime session for a voice-activity model that is fed fixed-size audio windows
 * one at a time. Call prepends the tail of the previous window to the new one, passes the
 * recurrent state in and stores the state the model returns. Calls must therefore follow the audio
 * order, and ResetStates starts a new stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VadDetector;

/// <summary>
/// Silero VAD v5 — ONNX Runtime, контекст и состояние сохраняются между окнами.
/// </summary>
public class SileroVadOnnxModel : IDisposable
{
    private readonly InferenceSession _session;
    private float[] _state;
    private float[] _context;
    private int _lastSr;
    /// <summary>
    /// 256 floats, passed to the model as a [2, 1, 128] tensor.
    /// </summary>
    private readonly int _stateSize = 256;

    public SileroVadOnnxModel(string modelPath) : this(new InferenceSession(modelPath))
    {
    }

    public SileroVadOnnxModel(string modelPath, SessionOptions options) : this(new InferenceSession(modelPath, options))
    {
    }

    private SileroVadOnnxModel(InferenceSession session)
    {
        _session = session;
        ResetStates();
    }

    public void ResetStates()
    {
        _state = new float[_stateSize];
        _context = Array.Empty<float>();
        _lastSr = 0;
    }

    /// <summary>
    /// Windows are 512 samples with 64 of context at 16000 Hz, or 256 with 32 at 8000 Hz; any other
    /// rate or window length throws.
    /// </summary>
    public float[] Call(float[] input, int sr = 16000)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));

        int numSamples;
        int contextSize;

        if (sr == 16000)
        {
            numSamples = 512;
            contextSize = 64;
        }
        else if (sr == 8000)
        {
            numSamples = 256;
            contextSize = 32;
        }
        else
        {
            throw new ArgumentException("[VAD] Silero ожидает 8000 или 16000 Hz.");
        }

        if (input.Length != numSamples)
        {
            throw new ArgumentException($"[VAD] Неверный размер окна: {input.Length}. Ожидается {numSamples} для sr={sr}.");
        }

        // The first call, or a change of rate, clears context and state, so switching rates
        // restarts the stream.
        if (_lastSr != sr || _context.Length != contextSize)
        {
            _context = new float[contextSize];
            _lastSr = sr;
            Array.Clear(_state, 0, _state.Length);
        }

        // At 16000 Hz the model input is 64 + 512 = 576 samples, shaped [1, 576].
        var rawWithContext = new float[contextSize + numSamples];
        Array.Copy(_context, 0, rawWithContext, 0, contextSize);
        Array.Copy(input, 0, rawWithContext, contextSize, numSamples);

        var tensorInput = new DenseTensor<float>(rawWithContext, new[] { 1, rawWithContext.Length });
        var tensorState = new DenseTensor<float>(_state, new[] { 2, 1, 128 });
        var tensorSr = new DenseTensor<long>(new[] { (long)sr }, new[] { 1 });

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", tensorInput),
            NamedOnnxValue.CreateFromTensor("state", tensorState),
            NamedOnnxValue.CreateFromTensor("sr", tensorSr)
        };

        float[]? speech = null;
        using (var results = _session.Run(inputs))
        {
            var outTensor = results.FirstOrDefault(r => r.Name == "output");
            if (outTensor != null)
                speech = outTensor.AsTensor<float>().ToArray();

            var stateTensor = results.FirstOrDefault(r => r.Name == "stateN");
            if (stateTensor != null)
                _state = stateTensor.AsTensor<float>().ToArray();
        }

        // Keeps the last contextSize samples of this window (input[448..512] at 16000 Hz) as the
        // next call's context; a missing output yields a single 0.
        Array.Copy(input, numSamples - contextSize, _context, 0, contextSize);
        return speech ?? new float[1];
    }

    public void Dispose() => _session.Dispose();
}
