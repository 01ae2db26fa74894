/*
 * Adapts a local System.IO.Ports.SerialPort to the ISerialPort interface. Every property and
 * method is forwarded one-to-one to the wrapped port. The only additions are a diagnostics record
 * and a Dispose that logs failures through TraceHlp2 instead of throwing them.
 */
using System;
using System.IO.Ports;
using TorteBex.Library;
using Dormevan.AtModem;
using Dormevan.ModemManagement.Interface;

namespace Dormevan.SerialPortService.Interface
{
  public class ExtendedSerialPort : ISerialPort, IDisposable
  {
    //Сам COM-порт, которым мы управляем.
    private readonly SerialPort port;
    /// <summary>
    /// An empty record when the two-argument constructor is used; this class never writes to it itself.
    /// </summary>
    public ModemDiagnosticsInfo Diagnostics { get; set; } = new ModemDiagnosticsInfo();

    /// <summary>
    /// Инициализирует объект класса <see cref="ExtendedSerialPort"/>.
    /// </summary>
    /// <param name="portName">Имя COM порта.</param>
    /// <param name="baudRate">Скорость COM порта.</param>
    public ExtendedSerialPort(string portName, int baudRate)
    {
      port = new SerialPort(portName, baudRate);
    }

    /// <summary>
    /// A null diagnostics argument keeps the record created by the property initializer, so
    /// construction never leaves Diagnostics null.
    /// </summary>
    public ExtendedSerialPort(string portName, int baudRate, ModemDiagnosticsInfo diagnostics) : this(portName, baudRate)
    {
      Diagnostics = diagnostics ?? Diagnostics;
    }

    /// <summary>
    /// Any exception from disposing the port is written out and swallowed, so Dispose does not
    /// throw to its caller.
    /// </summary>
    public void Dispose()
    {
      try
      {
        port.Dispose();
      }
      catch (Exception e)
      {
        TraceHlp2.WriteException(e);
      }
    }

    /// <summary>
    /// The port is created closed, so settings such as BaudRate, Handshake and the timeouts can be
    /// applied before this call.
    /// </summary>
    public void Open()
    {
      port.Open();
    }

    #region ISerialPort Members

    public string PortName => port.PortName;

    public int BaudRate
    {
      get => port.BaudRate;
      set => port.BaudRate = value;
    }

    public Handshake Handshake
    {
      get => port.Handshake;
      set => port.Handshake = value;
    }

    public bool IsOpen => port.IsOpen;

    public string NewLine
    {
      get => port.NewLine;
      set => port.NewLine = value;
    }

    /// <summary>
    /// SerialPort provides this stream only while the port is open, so it should be read after
    /// Open.
    /// </summary>
    public System.IO.Stream BaseStream => port.BaseStream;

    public void Close()
    {
      port.Close();
    }

    public int ReadTimeout
    {
      get => port.ReadTimeout;
      set => port.ReadTimeout = value;
    }

    public int WriteTimeout
    {
      get => port.WriteTimeout;
      set => port.WriteTimeout = value;
    }

    public bool CtsHolding => port.CtsHolding;

    public bool DsrHolding => port.DsrHolding;

    public bool DtrEnable
    {
      get => port.DtrEnable;
      set => port.DtrEnable = value;
    }

    public bool RtsEnable
    {
      get => port.RtsEnable;
      set => port.RtsEnable = value;
    }

    public bool BreakState
    {
      get => port.BreakState;
      set => port.BreakState = value;
    }

    public string ReadExisting()
    {
      return port.ReadExisting();
    }

    /// <summary>
    /// Blocks until NewLine arrives; if ReadTimeout elapses first, SerialPort throws
    /// TimeoutException.
    /// </summary>
    public string ReadLine()
    {
      return port.ReadLine();
    }

    public string ReadTo(string value)
    {
      return port.ReadTo(value);
    }

    public void WriteLine(string text)
    {
      port.WriteLine(text);
    }

    #endregion
  }
}
