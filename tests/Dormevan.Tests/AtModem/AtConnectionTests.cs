using System.Net;
using System.Net.Sockets;
using System.Text;
using Dormevan.AtModem;
using Dormevan.SerialPortService.Interface;
using Xunit;

namespace Dormevan.Tests.AtModem;

public class AtConnectionTests
{
    /// <summary>
    /// A zero guard time lets the "+++" escape go out without the usual pause around it, so hanging
    /// up does not slow the test down.
    /// </summary>
    private static readonly ModemSettings settings = new ModemSettings { EscapeGuardTime = TimeSpan.Zero };
    /// <summary>
    /// The modem task adds to this list under a lock while the test thread reads it.
    /// </summary>
    private readonly List<string> commands = new();

    /// <summary>
    /// The far end of a remote serial port: speaks the tunnel's framing and answers each AT command
    /// line as a GSM modem would; after CONNECT it echoes data until "+++".
    /// </summary>
    private RemoteSerialPort StartModem(string dialReply)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            // Only the first client is served; the port the test got stays closed for any later
            // connect.
            listener.Stop();
            var s = client.GetStream();
            var (online, text, header) = (false, "", new byte[4]);
            try
            {
                for (; ; )
                {
                    // Each packet is a 4-byte length, which counts the command byte, the 4-byte
                    // int after it and the data but not itself; the data starts at byte 5 of the
                    // packet.
                    s.ReadExactly(header);
                    var packet = new byte[BitConverter.ToInt32(header)];
                    s.ReadExactly(packet);
                    var data = packet[5..];
                    // Command 1 is echoed back unchanged, command 2 carries serial data, and any
                    // other command is ignored.
                    if (packet[0] == 1)
                        Send(s, 1, data);
                    if (packet[0] != 2)
                        continue;
                    if (online)
                    {
                        // In data mode everything is echoed until a chunk starting with "+++",
                        // which is not echoed and returns to command mode.
                        online = !Encoding.ASCII.GetString(data).StartsWith("+++");
                        if (online)
                            Send(s, 2, data);
                        continue;
                    }
                    text += Encoding.ASCII.GetString(data);
                    // Commands are split at CRLF; a partial line stays in text until the rest of
                    // it arrives.
                    for (int i; (i = text.IndexOf("\r\n")) >= 0; text = text[(i + 2)..])
                    {
                        var command = text[..i];
                        lock (commands)
                            commands.Add(command);
                        var reply = command.StartsWith("ATD") ? dialReply
                            : command == "AT+CEER" ? "\r\n+CEER: 8,17,0\r\n\r\nOK\r\n"
                            : command == "AT+CREG?" ? "\r\n+CREG: 0,1\r\n\r\nOK\r\n" : "\r\nOK\r\n";
                        // Only a reply containing CONNECT switches to data mode, so an empty dial
                        // reply leaves the modem answering commands.
                        online = reply.Contains("CONNECT");
                        Send(s, 2, Encoding.ASCII.GetBytes(reply));
                    }
                }
            }
            catch (IOException) { }
        });
        // Port 0 lets the OS pick a free port, which is known once Start has run.
        return new RemoteSerialPort("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "COM1", 9600, null);
    }

    private static void Send(Stream s, byte command, byte[] data)
    {
        // For example, 4 data bytes give a length of 9.
        s.Write(BitConverter.GetBytes(data.Length + 5));
        s.WriteByte(command);
        s.Write(BitConverter.GetBytes(42));
        s.Write(data);
    }

    [Fact]
    public void InitDialTalkAndHangUp()
    {
        using var port = StartModem("\r\nCONNECT 9600\r\n");
        using (var call = new AtConnection(port, "123", settings))
        {
            var ping = Encoding.ASCII.GetBytes("ping");
            call.DataStream.Write(ping, 0, ping.Length);
            var echo = new byte[4];
            call.DataStream.ReadExactly(echo, 0, 4);
            Assert.Equal(ping, echo);
        }
        // The connection resets the modem, sets error reporting and sends the init string before
        // dialling, then sends ATH when it is disposed.
        Assert.Equal(new[] { "AT&F", "AT+CMEE=2", settings.InitCommand, "ATD123", "ATH" }, commands);
    }

    [Fact]
    public void BusyNumberEndsInRemoteModemProblem()
    {
        using var port = StartModem("\r\nBUSY\r\n");
        var error = Assert.Throws<RemoteModemProblemException>(() => new AtConnection(port, "123", settings));
        Assert.Equal("Ошибка GSM: User busy", error.Message);
    }

    [Fact]
    public void QuietRemotePortTimesOutAsTimeoutException()
    {
        using var port = StartModem("");
        port.Open();
        Assert.False(new Modem(port, settings).WaitForRing(TimeSpan.FromMilliseconds(200)));
    }
}
