namespace Dormevan.LPort.Channels
{
    using System;
    using Dormevan.AtModem;
    using Dormevan.LPort.OpcServer.Interface;
    using Dormevan.LPort.Remote;
    using Dormevan.ModemManagement.Interface;
    using Dormevan.SerialPortService.Interface;

    /// <summary>
    /// Модемная линия, выданная AtChannelPool: порт модема (локальный COM-порт или порт удалённого
    /// сервера портов) и его настройки. Порт открывают его пользователи; Dispose его закрывает.
    /// </summary>
    public class AtChannel : IChannel, IDisposable
    {
        public readonly ModemInfo ModemInfo;
        public readonly ModemSettings ModemSettings;
        public readonly ISerialPort SerialPort;

        public AtChannel(ModemInfo modemInfo)
        {
            ModemInfo = modemInfo;
            // A modem with no settings of its own uses ModemSettings.Default, so ModemSettings is
            // never null after construction.
            ModemSettings = modemInfo.Settings ?? ModemSettings.Default;
            var server = modemInfo.ServerInfo;
            // A null server or a local host opens the COM port directly. ToString applies the same
            // test, so a local port prints as the bare port name.
            if (server == null || ServerInfo.IsLocalHost(server.Host))
                SerialPort = new ExtendedSerialPort(modemInfo.PortName, ModemSettings.BaudRate, modemInfo.Diagnostics);
            else
                SerialPort = new RemoteSerialPort(server.Host, server.Port, modemInfo.PortName, ModemSettings.BaudRate, modemInfo.Diagnostics);
        }

        public void Dispose()
        {
            ((IDisposable)SerialPort).Dispose();
        }

        public override string ToString()
        {
            var server = ModemInfo.ServerInfo;
            return server != null && !ServerInfo.IsLocalHost(server.Host)
                ? string.Format("{0}:{1}/{2}", server.Host, server.Port, ModemInfo.PortName)
                : ModemInfo.PortName;
        }
    }
}
