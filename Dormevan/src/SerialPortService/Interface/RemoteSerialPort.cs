/*
 * Presents a serial port on a remote host as an ISerialPort by tunnelling it through a UnetClient
 * TCP connection, which is opened as soon as the object is constructed. Open asks the server to
 * open the named port at the given baud rate with the remaining settings fixed as 8:N:1, and each
 * stage is recorded in Diagnostics.ModemDeviceInfo. Byte traffic goes through the nested
 * InternalStream, which counts bytes into the diagnostics record, while line-based calls go
 * straight to the client. The modem control lines exist only as local fields, except that setting
 * BreakState sends a control packet.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using TorteBex.Library;
using Dormevan.AtModem;
using Dormevan.ModemManagement.Interface;

namespace Dormevan.SerialPortService.Interface
{
  public class RemoteSerialPort : ISerialPort, IDisposable
  {
    private readonly UnetClient client;
    private string serverHost;
    private int serverPort;
    private string portName;
    private int baudRate;
    private Handshake handshake;

    /// <summary>
    /// A forward-only view of the client's data channel: Length, Position, Seek and SetLength
    /// throw. Flush does nothing because Write hands the bytes to the client at once.
    /// </summary>
    internal class InternalStream : Stream
    {
      private UnetClient client;
      private ModemDiagnosticsInfo diag;

      internal InternalStream(UnetClient client, ModemDiagnosticsInfo diag)
      {
        this.client = client;
        this.diag = diag;
      }

      public override bool CanRead => true;

      public override bool CanSeek => false;

      public override bool CanWrite => true;

      public override long Length => throw new NotImplementedException();

      public override long Position
      {
        get => throw new NotImplementedException();
        set => throw new NotImplementedException();
      }

      public override int ReadTimeout
      {
        get => client.ReadTimeout;
        set
        {
          Console.WriteLine("client.readTimeout = {0}", value);
          client.ReadTimeout = value;
        }
      }

      public override int WriteTimeout
      {
        get => client.WriteTimeout;
        set
        {
          Console.WriteLine("client.writeTimeout = {0}", value);
          client.WriteTimeout = value;
        }
      }

      public override void Flush()
      {
      }

      /// <summary>
      /// Blocks inside UnetClient.Read until at least one data packet is queued, and returns 0 once
      /// the client is no longer connected; only bytes that were actually copied are added to
      /// RecvBytes.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count)
      {
        var numRead = client.Read(buffer, offset, count);
        diag.RecvBytes += numRead;
        return numRead;
      }

      public override long Seek(long offset, SeekOrigin origin)
      {
        throw new NotImplementedException();
      }

      public override void SetLength(long value)
      {
        throw new NotImplementedException();
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
        diag.SentBytes += count;
        Console.WriteLine("Internal write {0} {1}", offset, count);
        client.Send(buffer, offset, count);
      }
    }


    public ModemDiagnosticsInfo Diagnostics { get; set; }

    public RemoteSerialPort(string host, int port, string portName, int baudRate, ModemDiagnosticsInfo diagnostics)
    {
      // The parameter is reassigned so that the property and InternalStream hold the same record;
      // assigning Diagnostics later does not change the record the stream counts into.
      Diagnostics = diagnostics = diagnostics ?? new ModemDiagnosticsInfo();
      client = new UnetClient(host, port);
      serverHost = host;
      serverPort = port;
      this.portName = portName;
      this.baudRate = baudRate;
      stream = new InternalStream(client, diagnostics);
    }

    #region ISerialPort Members

    public void Dispose()
    {
      TraceHlp2.AddMessage("Disposing");
      Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: Отключен";
      client.Dispose();
    }

    public void Open()
    {
      Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: Подключаемся к serial:{portName}:{baudRate}:8:N:1";
      TraceHlp2.AddMessage("Подключаемся к serial:{0}:{1}:8:N:1", portName, baudRate);
      // Connect blocks until the server answers with a connect or disconnect packet; a refused
      // open becomes an IOException.
      if (!client.Connect($"serial:{portName}:{baudRate}:8:N:1"))
        throw new IOException($"Не удалось подключиться к serial:{portName}:{baudRate}:8:N:1");
      Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: Подключились к serial:{portName}:{baudRate}:8:N:1";
      TraceHlp2.AddMessage("Подключились к serial:{0}:{1}:8:N:1", portName, baudRate);
    }

    public string PortName => portName;

    public int BaudRate
    {
      get => baudRate;
      set => baudRate = value;
    }

    public Handshake Handshake
    {
      get => handshake;
      set => handshake = value;
    }

    /// <summary>
    /// Follows the protocol state, not the socket: it becomes true only after the server
    /// acknowledges Open, so Close, which only sends a request, leaves it true until the reply is
    /// parsed.
    /// </summary>
    public bool IsOpen => client.IsConnected;

    public string NewLine
    {
      get => client.NewLine;
      set => client.NewLine = value;
    }

    private InternalStream stream;

    public Stream BaseStream => stream;

    public void Close()
    {
      TraceHlp2.AddMessage("Disconnecting");
      Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: Отключаем";
      client.Disconnect();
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

    public bool CtsHolding => false;

    public bool DsrHolding => false;

    private bool dtr;

    public bool DtrEnable
    {
      get => dtr;
      set
      {
        dtr = value;
        Console.WriteLine(">> DTR={0}", value);
      }
    }

    private bool rts;

    public bool RtsEnable
    {
      get => rts;
      set
      {
        rts = value;
        Console.WriteLine(">> RTS={0}", value);
      }
    }

    private bool brk;

    public bool BreakState
    {
      get => brk;
      set
      {
        brk = value;
        Console.WriteLine(">> BRK={0}", value);
        // The same control packet is sent for true and false, so the packet does not carry the
        // value.
        client.Control(0x10, null);
      }
    }

    public string ReadExisting()
    {
      var raw = client.ReadExisting();
      return Encoding.UTF8.GetString(raw, 0, raw.Length);
    }

    private static bool IsCRLF(byte x)
    {
      return x == 13 || x == 10;
    }

    /// <summary>
    /// Ends a line at the first CR or LF byte, skips the whole run of CR/LF bytes after it, and
    /// pushes the rest back with Unget; NewLine is not used. For buffered "OK\r\nAT", it returns
    /// "OK" and keeps "AT". For "\r\nOK\r\n", it returns an empty string and keeps "OK\r\n".
    /// </summary>
    public string ReadLine()
    {
      byte[] buffered;
      while (true)
      {
        buffered = client.ReadAll();
        for (int i = 0; i < buffered.Length; ++i)
        {
          if (IsCRLF(buffered[i]))
          {
            string result = Encoding.UTF8.GetString(buffered, 0, i);
            while (i < buffered.Length && IsCRLF(buffered[i]))
              ++i;
            if (i < buffered.Length)
              client.Unget(buffered.AsSpan(i, buffered.Length - i).ToArray());
            return result;
          }
        }
        // No line end yet: the bytes go back to the front of the queue and ReadAny blocks for more
        // raw input, which the next ReadAll parses behind them.
        client.Unget(buffered);
        client.ReadAny();
      }
    }

    public string ReadTo(string value)
    {
      throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Appends the client's NewLine and sends UTF-8 directly, bypassing InternalStream, so these
    /// bytes are not counted in SentBytes.
    /// </summary>
    public void WriteLine(string text)
    {
      client.Send(text);
    }

    #endregion
  }
}
