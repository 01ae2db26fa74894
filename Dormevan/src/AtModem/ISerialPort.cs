using System.IO;
using System.IO.Ports;
using Dormevan.ModemManagement.Interface;

namespace Dormevan.AtModem
{
  /// <summary>
  /// A modem's serial port, local or remote. Reads throw TimeoutException when ReadTimeout runs out.
  /// </summary>
  public interface ISerialPort
  {
    string PortName { get; }
    int BaudRate { get; set; }
    Handshake Handshake { get; set; }
    bool IsOpen { get; }
    string NewLine { get; set; }
    Stream BaseStream { get; }
    void Open();
    void Close();
    int ReadTimeout { get; set; }
    int WriteTimeout { get; set; }
    bool CtsHolding { get; }
    bool DsrHolding { get; }
    bool DtrEnable { get; set; }
    bool RtsEnable { get; set; }
    bool BreakState { get; set; }
    string ReadExisting();
    string ReadLine();
    string ReadTo(string value);
    void WriteLine(string text);
    /// <summary>
    /// Modem writes the current command into Diagnostics.ModemDeviceInfo before each exchange, so
    /// this must not be null while a Modem uses the port.
    /// </summary>
    ModemDiagnosticsInfo Diagnostics { get; }
  }
}
