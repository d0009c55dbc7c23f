/*
 * Process-wide unbounded channel of SideEffectJob items: producers enqueue through the lazily
 * created singleton and a consumer drains Reader.
 */
using System.Threading.Channels;
using App.Local.Logic;

namespace App.Local.Utilities;

public class SideEffectJobQueue
{
    /// <summary>
    /// Static, so every instance shares this one channel.
    /// </summary>
    private static readonly Channel<SideEffectJob> _channel = Channel.CreateUnbounded<SideEffectJob>();
    private static SideEffectJobQueue _instance;

    public static SideEffectJobQueue Instance =>
        _instance ??= new SideEffectJobQueue();

    public void Enqueue(SideEffectJob job)
    {
        _channel.Writer.TryWrite(job);
    }

    public ChannelReader<SideEffectJob> Reader => _channel.Reader;
}
