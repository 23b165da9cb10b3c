using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Telnedex.Common.Entities.Tracking;

namespace Telnedex.Common.Services;

/// <summary>
/// Bounded queue between the collect endpoint and <see cref="ActivityIngestWorkerService"/>.
/// </summary>
public sealed class ActivityQueueService
{
    private readonly Channel<TrackedActivityBase> _channel;

    public ActivityQueueService(int capacity)
    {
        _channel = Channel.CreateBounded<TrackedActivityBase>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });
    }

    /// <summary>
    /// Returns false, without waiting, when the queue is full.
    /// </summary>
    public bool TryWrite(TrackedActivityBase activity)
    {
        return _channel.Writer.TryWrite(activity);
    }

    /// <summary>
    /// Waits for room in the queue.
    /// </summary>
    public ValueTask WriteAsync(TrackedActivityBase activity, CancellationToken ct = default)
    {
        return _channel.Writer.WriteAsync(activity, ct);
    }

    public IAsyncEnumerable<TrackedActivityBase> ReadAllAsync(CancellationToken ct = default)
    {
        return _channel.Reader.ReadAllAsync(ct);
    }
}
