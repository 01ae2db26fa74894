/*
 * Runs a small framed protocol over TCP for reaching a remote serial port. Every packet is a
 * 4-byte little-endian length, then a command byte, a 4-byte connection id and the payload;
 * outgoing commands are 1 connect, 2 data, 3 disconnect and 4 control. Received bytes pass through
 * three stages: ReadAny appends raw socket bytes to input; ParseInput cuts complete packets out of
 * input, updating the state or queuing data payloads in incoming; and IncomingToBuffer hands
 * queued bytes to callers. No member takes a lock, and every member shares both lists.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorteBex.Library;

namespace Dormevan.SerialPortService.Interface
{
  public class UnetMessage
  {
    public byte Command;
    public int ConnId;
    public int ErrorCode;
    public byte[] Data;

    public override string ToString()
    {
      return $"{Command} {ConnId} {ErrorCode} / {Hex(Data)}";
    }

    /// <summary>
    /// Writes each byte as uppercase hex without padding, joined by spaces, so {0x0A, 0xFF} gives
    /// "A FF"; a null array formats as an empty string.
    /// </summary>
    internal static string Hex(byte[] y)
    {
      return y == null ? string.Format("{0}", y) : string.Join(" ", y.Select(z => string.Format(string.Format("{0:X}", z))));
    }
  }

  public class UnetClient : IDisposable
  {
    private TcpClient socket;
    private NetworkStream stream;
    // ReSharper disable once RedundantDefaultMemberInitializer
    private ClientState state = ClientState.None;
    private List<byte> input = new List<byte>();
    private string newLine = "\r\n";

    /// <summary>
    /// Sent unchanged as the id in every outgoing packet; ids on incoming packets are parsed but
    /// never compared with it.
    /// </summary>
    private int connId = 42;

    public UnetClient(string host, int port)
    {
      socket = new TcpClient(host, port);
      stream = socket.GetStream();
      ReadTimeout = 5000; //по умолчанию таймаут на чтение с сервера 5 (бывали таймауты при 100)
    }

    public bool IsConnected => state == ClientState.Connected;

    public string NewLine
    {
      get => newLine;
      set => newLine = value;
    }

    public int ReadTimeout
    {
      get => stream.ReadTimeout;
      set => stream.ReadTimeout = value;
    }

    public int WriteTimeout
    {
      get => stream.WriteTimeout;
      set => stream.WriteTimeout = value;
    }

    /// <summary>
    /// The length field counts the command byte, id and payload but not itself, so a 3-byte payload
    /// gives a length of 8 and 12 bytes on the wire.
    /// </summary>
    protected void SendPacket(byte cmd, int connId, byte[] data)
    {
      var hdr = new byte[9];
      BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(0, 4), data.Length + 5);
      hdr[4] = cmd;
      BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(5, 4), connId);
      stream.Write(hdr, 0, hdr.Length);
      stream.Write(data, 0, data.Length);
    }

    private bool TryPeekInput(byte[] buf)
    {
      if (input.Count >= buf.Length)
      {
        for (int i = 0; i < buf.Length; i++)
        {
          buf[i] = input[i]; //peek
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Takes a packet without its length prefix: byte 0 is the command, bytes 1 to 4 are the id,
    /// and the rest is data.
    /// </summary>
    protected UnetMessage Parse(byte[] packet)
    {
      if (packet.Length < 5)
        throw new ArgumentException($"Expected packet of length 5 or more, got {packet.Length}");
      return new UnetMessage
        { Command = packet[0], ConnId = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(1, 4)), Data = packet.AsSpan(5, packet.Length - 5).ToArray() };
    }

    /// <summary>
    /// Reads until a parsed packet moves the state off Connecting: command 1 gives Connected and
    /// command 3 gives Disconnected. Data packets that arrive meanwhile stay queued. If no reply
    /// comes, ReadAny eventually throws and Connect exits with that exception.
    /// </summary>
    public bool Connect(string addr)
    {
      Console.WriteLine("Connecting to {0}", addr);
      TraceHlp2.AddMessage("Connecting to {0}: {1} ms {2}", addr, ReadTimeout, Thread.CurrentThread.Name);
      state = ClientState.Connecting;
      SendPacket(1, connId, Encoding.UTF8.GetBytes(addr));
      while (state == ClientState.Connecting)
      {
        ReadAny(); //ждем первого ответа
        ReadWhileAvailable(); //и всего остального что накопилось
        ParseInput();
      }

      TraceHlp2.AddMessage("Connected to {0}: {1} ms {2} : state {3}", addr, ReadTimeout, Thread.CurrentThread.Name, state);
      return state == ClientState.Connected;
    }

    public void Disconnect()
    {
      SendPacket(3, connId, new byte[0]);
    }

    //сообщения, не относящиеся к данным. Имеет смысл еще слать при закрытом и проч.
    public void Control(int fn, byte[] data)
    {
      // The payload is the function code as 4 little-endian bytes followed by the data, so
      // Control(0x10, null) sends a length field of 9.
      var dataSize = data == null ? 0 : data.Length;
      var payload = new byte[dataSize + 4];
      BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), fn);
      if (data != null)
        Buffer.BlockCopy(data, 0, payload, 4, dataSize);
      SendPacket(4, connId, payload);
    }

    public void Send(byte[] data, int offset, int len)
    {
      Console.WriteLine(">> {0}: {1}", len, UnetMessage.Hex(data.AsSpan(offset, len).ToArray()));
      SendPacket(2, connId, data.AsSpan(offset, len).ToArray());
    }

    public void Send(byte[] data)
    {
      Send(data, 0, data.Length);
    }

    public void Send(string s)
    {
      Send(Encoding.UTF8.GetBytes(s + newLine));
    }

    public void Dispose()
    {
      state = ClientState.None;
      Console.WriteLine("At end: {0} bytes left", input.Count);
      socket.Dispose();
    }

    internal void ReadWhileAvailable()
    {
      while (stream.DataAvailable)
      {
        ReadAny();
      }
    }

    /// <summary>
    /// Blocks until the socket yields up to 1024 bytes. A zero-byte read means the peer closed: the
    /// state drops to None and a plain Exception is thrown, which the IOException handler does not
    /// catch. At the default 5000 ms, a silent peer is read four times, about 20 seconds, before
    /// the timeout propagates.
    /// </summary>
    internal void ReadAny()
    {
      var readBuffer = new byte[1024];
      int nread = 0;
      for (int i = 0; nread <= 0 && i < 5; ++i)
      {
        try
        {
          nread = stream.Read(readBuffer, 0, readBuffer.Length);
          if (nread <= 0)
          {
            state = ClientState.None;
            throw new Exception("Remote serial unexpectedly disconnected");
          }
        }
        catch (IOException e)
        {
          // Timeouts are retried up to four times, and only while ReadTimeout is 5000 ms or less;
          // with a longer timeout the first one is rethrown, a timeout as TimeoutException.
          if (i >= 3 || ReadTimeout > 5000) //при таймаутах повторяем чтение несколько раз,
            //чтобы из-за плохой сети совсем все не уронить
          {
            if (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
              throw new TimeoutException(e.Message, e);
            throw;
          }
        }
      }

      for (int i = 0; i < nread; ++i)
      {
        input.Add(readBuffer[i]);
      }
    }

    /// <summary>
    /// Drains what the socket already holds, then blocks only while nothing is queued and the state
    /// is Connected; any other state returns 0. With count 0 it still waits for a chunk, which
    /// ReadAll relies on.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
      ReadWhileAvailable();
      ParseInput();
      while (!incoming.Any())
      {
        if (state != ClientState.Connected)
          return 0;
        ReadAny();
        ReadWhileAvailable();
        ParseInput();
      }

      return IncomingToBuffer(buffer, offset, count);
    }

    public byte[] ReadAll()
    {
      Read(new byte[0], 0, 0);
      return ReadExisting();
    }

    /// <summary>
    /// Inserted at the front, so pushed-back bytes are returned before any later data.
    /// </summary>
    public void Unget(byte[] data)
    {
      incoming.Insert(0, data);
    }

    /// <summary>
    /// Chunks of 5 and 3 bytes with a count of 6: the first chunk is removed, one byte is taken
    /// from the second, which is left with 2, and 6 is returned.
    /// </summary>
    private int IncomingToBuffer(byte[] buffer, int offset, int count)
    {
      int nread = 0;
      while (incoming.Any() && count > 0)
      {
        int nmove = count < incoming[0].Length ? count : incoming[0].Length;
        Buffer.BlockCopy(incoming[0], 0, buffer, offset, nmove);
        nread += nmove;
        offset += nmove;
        count -= nmove;
        if (nmove == incoming[0].Length)
          incoming.RemoveAt(0);
        else
          incoming[0] = incoming[0].AsSpan(nmove, incoming[0].Length - nmove).ToArray();
      }

      return nread;
    }

    protected int IncomingSize()
    {
      int result = 0;
      foreach (var cur in incoming)
      {
        result += cur.Length;
      }

      return result;
    }

    /// <summary>
    /// Does not block on the socket; it returns every queued chunk as one array, possibly empty.
    /// </summary>
    public byte[] ReadExisting()
    {
      ReadWhileAvailable();
      ParseInput();
      var result = new byte[IncomingSize()];
      IncomingToBuffer(result, 0, result.Length);
      return result;
    }

    internal void ParseInput()
    {
      var peekbuf = new byte[4];
      while (TryPeekInput(peekbuf))
      {
        //peek first and only shift bytes when full message is available
        //byte[4] + bytes
        int packetSize = BinaryPrimitives.ReadInt32LittleEndian(peekbuf);
        Console.WriteLine("GOT {0} BYTES", peekbuf.Length);
        // A length below 5 cannot hold the command byte and id, so it throws at once rather than
        // waiting for more bytes.
        if (packetSize < 5)
          throw new InvalidDataException($"Expected packet of length 5 or more, got {packetSize}");
        // The long cast keeps the sum from overflowing. A length of 7 needs 11 buffered bytes;
        // with only 10, the loop stops until the next read.
        if (input.Count < (long) packetSize + peekbuf.Length)
          break;
        var packet = new byte[packetSize];
        for (int i = 0; i < packetSize; ++i)
          packet[i] = input[peekbuf.Length + i];
        input.RemoveRange(0, packetSize + peekbuf.Length);
        var msg = Parse(packet);
        if (msg.Command == 1)
        {
          TraceHlp2.AddMessage("Connected to remote port: {0} ms {1}", ReadTimeout, Thread.CurrentThread.Name);
          state = ClientState.Connected;
        }
        else if (msg.Command == 2)
          incoming.Add(msg.Data);
        else if (msg.Command == 3)
          state = ClientState.Disconnected;
      }
    }

    /// <summary>
    /// Data payloads in arrival order, one array per packet.
    /// </summary>
    private List<byte[]> incoming = new List<byte[]>();

    private enum ClientState
    {
      None,
      Connecting,
      Connected,
      Disconnected
    }
  }
}
