/*
 * The byte stream of one relayed session. Binary frames received from the server are fed in with
 * FeedAsync and read back in order; writes go out as binary frames through the send callback.
 * The TLS channel between customer and operator runs on top of it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Protocol;

public sealed class RelayStream : Stream
{
    readonly Func<byte[], CancellationToken, Task> send;
    readonly AsyncQueue<byte[]> incoming = new();
    readonly CancellationTokenSource lifetime = new();
    byte[]? current;
    int offset;

    public RelayStream(Guid sessionId, Func<byte[], CancellationToken, Task> send) { SessionId = sessionId; this.send = send; }
    public Guid SessionId { get; }

    public Task FeedAsync(byte[] data, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (data.Length > 0) incoming.Enqueue(data);
        return Task.CompletedTask;
    }

    public override async Task<int> ReadAsync(byte[] buffer, int index, int count, CancellationToken cancellation)
    {
        if (current == null || offset == current.Length)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
            try { current = await incoming.DequeueAsync(linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { current = null; }
            offset = 0;
            if (current == null) return 0;
        }
        int length = Math.Min(count, current.Length - offset);
        Buffer.BlockCopy(current, offset, buffer, index, length);
        offset += length;
        return length;
    }

    public override int Read(byte[] buffer, int index, int count) => ReadAsync(buffer, index, count, CancellationToken.None).GetAwaiter().GetResult();

    public override async Task WriteAsync(byte[] buffer, int index, int count, CancellationToken cancellation)
    {
        if (lifetime.IsCancellationRequested) throw new ObjectDisposedException(nameof(RelayStream));
        var data = new byte[count];
        Buffer.BlockCopy(buffer, index, data, 0, count);
        await send(data, cancellation).ConfigureAwait(false);
    }

    public override void Write(byte[] buffer, int index, int count) => WriteAsync(buffer, index, count, CancellationToken.None).GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !lifetime.IsCancellationRequested) { lifetime.Cancel(); incoming.Complete(); }
        base.Dispose(disposing);
    }
}
