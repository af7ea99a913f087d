/*
 * Wraps an unbounded single-reader channel with a live count of queued packets, so writers can see
 * how far the reader has fallen behind.
 */
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Audio;

internal sealed class CapturedAudioPacketQueue
{
    public const int WarningPacketCount = 128;

    private readonly Channel<CapturedAudioPacket> _channel = Channel.CreateUnbounded<CapturedAudioPacket>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private int _count;

    public int Count => Volatile.Read(ref _count);

    public bool TryWrite(CapturedAudioPacket packet, out int queuedPackets)
    {
        // The count rises before the write, so a reader that takes the packet at once cannot drive
        // it below zero.
        queuedPackets = Interlocked.Increment(ref _count);
        if (_channel.Writer.TryWrite(packet))
            return true;
        // The write only fails once the channel is completed, and then the increment is undone.
        queuedPackets = Interlocked.Decrement(ref _count);
        return false;
    }

    public ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken) =>
        _channel.Reader.WaitToReadAsync(cancellationToken);

    public bool TryRead(out CapturedAudioPacket? packet)
    {
        if (!_channel.Reader.TryRead(out var value))
        {
            packet = null;
            return false;
        }
        packet = value;
        // The count drops only for a packet that was actually read.
        Interlocked.Decrement(ref _count);
        return true;
    }

    public bool TryComplete() => _channel.Writer.TryComplete();
}
