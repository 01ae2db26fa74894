using System.Collections.Concurrent;

namespace Dormevan.Tests.Lapb;

/// <summary>
/// One end of an in-memory duplex link: each Write reaches the other end's Read as one chunk, as a
/// datagram would; a read that waits longer than ReadTimeout throws TimeoutException.
/// </summary>
public class PipeEnd : Stream
{
    private readonly BlockingCollection<byte[]> inbox = new();
    private PipeEnd peer;
    /// <summary>
    /// A chunk that is only partly read is kept here with its position; one Read never spans two
    /// chunks.
    /// </summary>
    private byte[] chunk;
    private int pos;

    /// <summary>The next this many writes are lost on the way.</summary>
    public volatile int DropWrites;

    /// <summary>
    /// This counts chunks not yet taken, not bytes.
    /// </summary>
    public int Queued => inbox.Count;

    public static (PipeEnd, PipeEnd) Pair()
    {
        var a = new PipeEnd();
        var b = new PipeEnd { peer = a };
        a.peer = b;
        return (a, b);
    }

    public override int ReadTimeout { get; set; } = Timeout.Infinite;
    public override bool CanTimeout => true;
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (chunk == null || pos == chunk.Length)
        {
            // ReadTimeout is in milliseconds; Timeout.Infinite (-1) blocks until the peer writes.
            if (!inbox.TryTake(out chunk, ReadTimeout))
                throw new TimeoutException();
            pos = 0;
        }
        // For example, a 10-byte chunk read with count 4 gives 4, 4 and then 2 bytes.
        int n = Math.Min(count, chunk.Length - pos);
        Buffer.BlockCopy(chunk, pos, buffer, offset, n);
        pos += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (DropWrites > 0)
            DropWrites--;
        else
            peer.inbox.Add(buffer.AsSpan(offset, count).ToArray());
    }

    public override void Flush() { }
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
