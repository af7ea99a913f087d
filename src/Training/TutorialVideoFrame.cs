/*
 * Holds one decoded frame as packed four-byte pixels, together with its size.
 */
namespace Melvalin.Avalonia.Training;

internal readonly record struct TutorialVideoFrame(
    byte[] BgraPixels,
    int Width,
    int Height);
