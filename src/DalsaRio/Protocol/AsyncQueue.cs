/*
 * Unbounded queue whose reader waits asynchronously. Complete ends the reader once the queue is
 * drained; DequeueAsync then returns default.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Protocol;

public sealed class AsyncQueue<T>
{
    readonly Queue<T> items = new();
    readonly SemaphoreSlim available = new(0);
    bool completed;

    public void Enqueue(T item)
    {
        lock (items) { if (completed) return; items.Enqueue(item); }
        available.Release();
    }

    public void Complete()
    {
        lock (items) { if (completed) return; completed = true; }
        available.Release();
    }

    public async Task<T?> DequeueAsync(CancellationToken cancellation)
    {
        await available.WaitAsync(cancellation).ConfigureAwait(false);
        lock (items)
        {
            if (items.Count > 0) return items.Dequeue();
            available.Release();
            return default;
        }
    }
}
