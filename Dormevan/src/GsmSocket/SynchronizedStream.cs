/*
 * Wraps another Stream so that every member, property accessors included, runs under one private
 * lock and is passed straight to the wrapped stream. Each member first checks that the wrapped
 * reference is still set and throws ObjectDisposedException if it is not. A non-owning wrapper
 * clears that reference when closed or disposed, which leaves the inner stream open but makes the
 * wrapper unusable; an owning wrapper closes or disposes the inner stream instead. Because all
 * members share the lock, a Read that blocks waiting for data also stalls writes and property
 * reads on other threads until it returns.
 */
using System;
using System.IO;

namespace GsmSocket
{
  /// <summary>
  /// Synchronized wrapper for <see cref="Stream"/>. All methods are thread-safe.
  /// </summary>
  [Serializable]
  public class SynchronizedStream : Stream
  {
    // fields
    private Stream baseStream;

    /// <summary>
    /// Fixed by the constructor: when true, Close and Dispose(true) pass the call to the inner
    /// stream; when false, they only drop the reference to it.
    /// </summary>
    private bool isOwned;
    /// <summary>
    /// One monitor shared by every member, so no two calls reach the inner stream at the same time,
    /// whichever member they come through.
    /// </summary>
    private object locker = new Object();

    // construction and destruction
    /// <summary>
    /// Initializes a new instance of <see cref="SynchronizedStream"/> class.
    /// </summary>
    /// <param name="baseStream">Stream to base all operations on.</param>
    /// <param name="isOwned">True if <paramref name="baseStream"/> is disposed by this class on dispose or vice versa</param>
    /// <exception cref="ArgumentNullException"><paramref name="baseStream" /> is a null reference</exception>
    public SynchronizedStream(Stream baseStream, bool isOwned)
    {
      // Checked here because every other member treats a null inner stream as the disposed state.
      if (baseStream == null)
        throw new ArgumentNullException(nameof(baseStream));

      this.baseStream = baseStream;
      this.isOwned = isOwned;
    }

    /// <summary>
    /// Only starting the operation is serialized; the read itself continues after the lock is
    /// released and can overlap later calls made through this wrapper, and EndRead takes the lock
    /// again to finish it.
    /// </summary>
    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.BeginRead(buffer, offset, count, callback, state);
      }
    }

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.BeginWrite(buffer, offset, count, callback, state);
      }
    }

    /// <summary>
    /// Stream's public Dispose calls Close, so disposal through a using block lands here. Calling
    /// base.Dispose(true) rather than this class's Dispose(true) keeps this path from closing the
    /// inner stream a second time, and the finally block runs the base cleanup even if closing the
    /// inner stream throws.
    /// </summary>
    public override void Close()
    {
      lock (locker)
      {
        try
        {
          if (isOwned)
            baseStream.Close();
          else // if not owner closing does nothing
            baseStream = null;
        }
        finally // to ensure base.Dispose is called
        {
          base.Dispose(true);
        }
      }
    }

    /// <summary>
    /// With disposing false, the inner stream is not touched and only the base cleanup runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      lock (locker)
      {
        try
        {
          if (disposing)
            if (isOwned)
              baseStream.Dispose();
            else // if not owner closing does nothing
              baseStream = null;
        }
        finally // to ensure base.Dispose is called
        {
          base.Dispose(disposing);
        }
      }
    }

    public override int EndRead(IAsyncResult asyncResult)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.EndRead(asyncResult);
      }
    }

    public override void EndWrite(IAsyncResult asyncResult)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        baseStream.EndWrite(asyncResult);
      }
    }

    public override void Flush()
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        baseStream.Flush();
      }
    }

    public override Int32 Read(Byte[] bytes, Int32 offset, Int32 count)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.Read(bytes, offset, count);
      }
    }

    public override Int32 ReadByte()
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.ReadByte();
      }
    }

    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        return baseStream.Seek(offset, origin);
      }
    }

    public override void SetLength(Int64 length)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        baseStream.SetLength(length);
      }
    }

    public override void Write(Byte[] bytes, Int32 offset, Int32 count)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        baseStream.Write(bytes, offset, count);
      }
    }

    public override void WriteByte(Byte b)
    {
      lock (locker)
      {
        if (baseStream == null)
          throw new ObjectDisposedException("this");

        baseStream.WriteByte(b);
      }
    }

    /// <summary>
    /// Even a capability query throws ObjectDisposedException once the reference is cleared; it
    /// does not return false.
    /// </summary>
    public override bool CanRead
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.CanRead;
        }
      }
    }

    public override bool CanSeek
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.CanSeek;
        }
      }
    }

    public override bool CanTimeout
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.CanTimeout;
        }
      }
    }

    public override bool CanWrite
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.CanWrite;
        }
      }
    }

    public override long Length
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.Length;
        }
      }
    }

    /// <summary>
    /// Get and set each take the lock separately, so a read-modify-write of Position from two
    /// threads can still interleave between the two calls.
    /// </summary>
    public override long Position
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.Position;
        }
      }
      set
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          baseStream.Position = value;
        }
      }
    }

    /// <summary>
    /// Passed through unchanged; the inner stream decides whether it supports timeouts.
    /// </summary>
    public override int ReadTimeout
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.ReadTimeout;
        }
      }
      set
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          baseStream.ReadTimeout = value;
        }
      }
    }

    public override int WriteTimeout
    {
      get
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          return baseStream.WriteTimeout;
        }
      }
      set
      {
        lock (locker)
        {
          if (baseStream == null)
            throw new ObjectDisposedException("this");

          baseStream.WriteTimeout = value;
        }
      }
    }
  }
}
