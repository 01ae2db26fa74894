/*
 * Waits on a background thread for incoming UDP SOS connections and hands each to Queue.ProcessSos
 * over a LAPB channel. The constructor starts the thread at once; while core.IsSosAccepted is
 * false it polls every second, otherwise it waits up to a minute for a packet that SosFilter
 * accepts and loops again on timeout.
 */
using System;
using TorteBex.Library;
using System.Net;
using System.Threading;
using Dormevan.IO.Lapb;
using Dormevan.LPort.Trf;

namespace Dormevan.LPort.OpcServer
{
    class UdpSosListener
    {
        private LPortDataSource core;
        private UdpChannelManagerProvider udpManagerProvider;

		public UdpSosListener(LPortDataSource core, UdpChannelManagerProvider udpManagerProvider)
        {
            this.core = core;
            this.udpManagerProvider = udpManagerProvider;

			(new Thread(UdpSosThread) { Name = "UdpSosListener", IsBackground = true }).Start();
        }

        private void UdpSosThread()
        {
            TraceHlp.Write("Запущен");
            try
            {
            	while (true)
            	{
            		if (!core.IsSosAccepted)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

            		// The using disposes the stream when the session ends.
            		using (UdpStream stream = udpManagerProvider.GetUdpChannelManager().Accept(TimeSpan.FromMinutes(1), SosFilter))
            		{
            			if (stream == null)
            				continue;

            			// A failing session is traced and the loop goes on; an exception from
            			// Accept or the checks above reaches the outer catch and ends the thread.
            			try
            			{
                            using (var channel = new LPortDeviceChannelBuilder
                                {
                                    DriverProvider = core.DriverProvider,
                                    DeviceName = "SOS UDP",
                                    IsLogicalLogging = true,
                                    IsTransportLogging = true,
                                    IsChannelLogging = true,
                                    UdpChannelManagerProvider = udpManagerProvider,
                                    CaptureManager = core.DeviceCaptureManager
                                }
                                .Create_UdpLapbChannel(stream, 0, false))
            				    Queue.ProcessSos(core, ((LapbBinaryChannel)channel).BaseStream);
            			}
            			catch (Exception err)
            			{
            			    TraceHlp.WriteException(err);
            			}
            		}
            	}
            }
            catch (Exception err)
            {
                TraceHlp.WriteException(err);
            }
            finally
            {
                TraceHlp.Write("Остановлен");
            }
        }

        private static bool SosFilter(IPEndPoint remoteEndPoint, byte[] buffer)
        {
            // Only packets that IsSabm recognizes open a session; each packet is traced with its
            // sender, the result and its length, plus a hyphen-separated hex dump when it is not
            // empty.
            var isSabm = LapbConnectionStream.IsSabm(buffer, 0, buffer.Length);

            TraceHlp.Write("UDP({0}): Пришел инициативный пакет, IsSabm = {1} ({2} байт){3}",
                remoteEndPoint, isSabm, buffer.Length, buffer.Length != 0 ? ": " + BitConverter.ToString(buffer) : "");
            return isSabm;
        }
    }
}
