/*
 * Keeps a pool of ModemInfo entries built from an XML configuration file and gives consumers
 * exclusive captures of free modems. The constructor loads the file and parses it into the pool.
 * SetModems and SetConfigurationXml replace the pool and rewrite the file. CaptureFreeModem marks
 * a pool entry as captured under locker, waiting on the monitor if none is free. It returns a
 * serializable ModemCapture that holds a by-reference releaser whose Dispose calls ReleaseModem,
 * which clears the flag and wakes the waiters. Every read returns clones taken under the same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;
using Dormevan.AtModem;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;
using System.IO.Ports;
namespace Dormevan.ModemManagement
{
	using IModemCapture = ModemManagement.Interface.IModemCapture;
	using IModemManager = ModemManagement.Interface.IModemManager;
	using Configuration = ModemManagement.Interface.Configuration;
	using Server = ModemManagement.Interface.Server;
	using Modem = ModemManagement.Interface.Modem;
	using Consumer = ModemManagement.Interface.Consumer;
	using ModemInfo = ModemManagement.Interface.ModemInfo;
	using ModemDiagnosticsInfo = ModemManagement.Interface.ModemDiagnosticsInfo;
	public class ModemManager : MarshalByRefObject, IModemManager
	{
		private string configPath;
		private Configuration configuration;
		private ModemInfo[] modems;

		private object locker = new object();

		public ModemManager(string configPath)
		{
			this.configPath = configPath;
			configuration = LoadConfiguration(configPath);
			modems = ParseConfiguration(configuration);
		}
		/// <summary>
		/// Never throws: a missing file or one that fails to load gives an empty Configuration, so
		/// the pool starts empty.
		/// </summary>
		private static Configuration LoadConfiguration(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					return XmlSerialization2.Load<Configuration>(path);
				}
			}
			catch (Exception exc)
			{
				TraceHlp2.WriteException(exc);
			}
			return new Configuration();
		}
		/// <summary>
		/// Each Modem under each Server becomes one ModemInfo. ToDictionary throws on two Consumer
		/// elements with the same name or with no name, so such a file fails to parse.
		/// </summary>
		private ModemInfo[] ParseConfiguration(Configuration configuration)
		{
			// The key is the Server object itself, so the lookup below finds the exact element,
			// and a server with no host gets no entry.
			var serverInfos = configuration.Servers.Where(persistServer => persistServer.Host != null)
				.ToDictionary(
					persistServer => persistServer,
					persistServer => new ServerInfo
					{
						Host = persistServer.Host,
						Port = persistServer.Port
					}
				);
			var consumerInfos = configuration.Consumers.ToDictionary(
				persistConsumer => persistConsumer.Name,
				persistConsumer => new ConsumerInfo
				{
					Name = persistConsumer.Name,
					LegacyIniPath = persistConsumer.LegacyIniPath
				}
			);
			// Used when the server lookup yields null, e.g. for a Server element without a host
			// attribute.
			var localServer = new ServerInfo { Host = "localhost", Port = 9999 };
			return configuration.Servers.SelectMany(persistServer => persistServer.Modems.Select(persistModem =>
			{
				return new ModemInfo
				{
					ModemId = ModemInfoHlp.GetModemId(persistServer.Host, persistServer.Port, persistModem.Port),
					ServerInfo = serverInfos.FindObject(persistServer) ?? localServer,
					PortName = persistModem.Port,
					SimId = persistModem.SimId,
					InitString = persistModem.InitString,
					UsageKind = persistModem.Kind,
					SelfPhoneNumber = persistModem.Phone,
					ConsumerInfo = consumerInfos.FindObject(persistModem.Consumer) ?? new ConsumerInfo { Name = persistModem.Consumer},
					Settings = persistModem.Settings
				};

			})).ToArray();
		}
		/// <summary>
		/// "COM3" becomes "/dev/ttyS2" (the number minus one). Other names pass through unchanged.
		/// "COM" followed by anything that is not a number makes Convert.ToInt32 throw.
		/// </summary>
		private string PortNameToLinux(string s)
		{
			String prefix = "COM";
			if(s.StartsWith(prefix))
            {
				return String.Format("/dev/ttyS{0}", (Convert.ToInt32(s.Substring(prefix.Length)) - 1));
            }
			else 
			    return s;
		}
		/// <summary>
		/// Port names are compared after mapping, so "COM1" and "/dev/ttyS0" on the same host and
		/// port count as one port. Host names are compared case-sensitively.
		/// </summary>
		private bool IsSamePort(ModemInfo modem, ServerInfo server, string portName)
		{
			return modem.ServerInfo.Host == server.Host && modem.ServerInfo.Port == server.Port && PortNameToLinux(modem.PortName) == PortNameToLinux(portName);
		}
		public void SetModems(IEnumerable<IModemInfo> modems)
		{
			TraceHlp2.AddMessage("ModemManager: SetModems({0})", modems.Count());
			// The id is built from the port name as it is saved, so it stays the same after a reload.
			// Consumer, settings, diagnostics and capture carry over from the pool's entry for the
			// same port; a new port goes to the first consumer named in the configuration.
			var oldModems = this.modems;
			var newModems = modems.Select(persistModem =>
				{
					// If the old pool holds two entries for one port, the first wins.
					var oldModem = oldModems.FirstOrDefault(m => IsSamePort(m, persistModem.ServerInfo, persistModem.PortName));
					return new ModemInfo
					{
						ModemId = ModemInfoHlp.GetModemId(persistModem.ServerInfo.Host, persistModem.ServerInfo.Port, PortNameToLinux(persistModem.PortName)),
						ServerInfo = new ServerInfo
						{
							Host = persistModem.ServerInfo.Host,
							Port = persistModem.ServerInfo.Port
						},
						PortName = PortNameToLinux(persistModem.PortName),
						SimId = persistModem.SimId,
						InitString = persistModem.InitString,
						UsageKind = persistModem.UsageKind,
						SelfPhoneNumber = persistModem.SelfPhoneNumber,
						ConsumerInfo = oldModem?.ConsumerInfo ?? new ConsumerInfo { Name = configuration.Consumers.FirstOrDefault()?.Name },
						Settings = oldModem?.Settings,
						Diagnostics = oldModem?.Diagnostics ?? new ModemDiagnosticsInfo(),
						IsCaptured = oldModem?.IsCaptured ?? false
					};
				}).ToArray();

			// The array is swapped under the lock, so readers see either the whole old pool or the
			// whole new one. No pulse is sent, so a waiting capture sees the new pool only after a
			// later release or when its timeout ends.
			lock (locker)
				this.modems = newModems;

			// Tuple compares by value, so all modems with the same host and port land in one list
			// and become one Server element.
			var modemsByServer = new Dictionary<Tuple<string,int>, List<ModemInfo>>();

			foreach(var m in newModems)
			{
				var serverKey = new Tuple<string, int>(m.ServerInfo.Host, m.ServerInfo.Port); 
				if (!modemsByServer.ContainsKey(serverKey))
				{
					modemsByServer[serverKey] = new List<ModemInfo>();
				}
				modemsByServer[serverKey].Add(m);
			}

			var servers = new List<Server>();
			foreach (var kv in modemsByServer)
			{
				var server = new Server { Host = kv.Key.Item1, Port = kv.Key.Item2 };
				// The mapped port names are written, so the saved file holds "/dev/ttyS2" rather
				// than "COM3".
				server.Modems = kv.Value.Select(m => new Modem { Port = m.PortName, SimId = m.SimId, Phone = m.SelfPhoneNumber, 
					InitString = m.InitString, Kind = m.UsageKind, Consumer = m.ConsumerInfo.Name, Settings = m.Settings }).ToArray();

				servers.Add(server);
			}

			// Only the server list is replaced; the Consumer elements are kept as loaded.
			configuration.Servers = servers.ToArray();

			XmlSerialization2.Save(configuration, FileStreamInfo.WithFilename(configPath).WithFormating());
		}
		/// <summary>
		/// Clones keep callers from changing the pool's capture flags directly.
		/// </summary>
		public ModemInfo[] GetAllModemInfos()
		{
			lock (locker)
			{
				return modems.Select(modem => Clone(modem)).ToArray();
			}
		}

		/// <summary>
		/// ServerInfo is copied, but ConsumerInfo, Settings and Diagnostics are the same objects as
		/// in the pool. IsBlocked, BlockTimeLeft and IsDiagnosticsRequested are not copied and read
		/// as false or zero.
		/// </summary>
		private static ModemInfo Clone(ModemInfo info)
		{
			return new ModemInfo
			{
				ModemId = info.ModemId,
				ServerInfo = new ServerInfo { Host = info.ServerInfo.Host, Port = info.ServerInfo.Port },
				PortName = info.PortName,
				SimId = info.SimId,
				InitString = info.InitString,
				UsageKind = info.UsageKind,
				SelfPhoneNumber = info.SelfPhoneNumber,
				ConsumerInfo = info.ConsumerInfo,
				Settings = info.Settings,
				IsCaptured = info.IsCaptured,
				IsCaptureRequested = info.IsCaptureRequested,
				Diagnostics = info.Diagnostics
			};
		}

		/// <summary>
		/// Names are matched exactly and case-sensitively.
		/// </summary>
		public ModemInfo[] GetConsumerFixedModemInfos(string consumerName)
		{
			lock (locker)
			{
				return modems
					.Where(modem => modem.ConsumerInfo.Name == consumerName)
					.Select(modem => Clone(modem)).ToArray(); 
			}
		}

		/// <summary>
		/// Ids that are not in the pool are skipped, and the result follows pool order, not the
		/// order of modemIds.
		/// </summary>
		public ModemInfo[] GetModemInfos(string[] modemIds)
		{
			lock (locker)
			{
				return modems.Where(modem => modemIds.Contains(modem.ModemId))
					.Select(modem => Clone(modem)).ToArray();
			}
		}
		
		public IModemCapture CaptureFreeModem(string consumerName, TimeSpan timeOut)
		{
			return CaptureFreeModem(consumerName, ModemUsageKind.Data, timeOut);
		}
		/// <summary>
		/// Returns null if no matching modem becomes free within timeOut. Otherwise the caller must
		/// dispose the capture to free the modem.
		/// </summary>
		public IModemCapture CaptureFreeModem(string consumerName, ModemUsageKind usageKind, TimeSpan timeOut)
		{
			TraceHlp2.Write("Захватываем свободный модем для '{0}' в режиме {1} (timeout = {2})...  (managerHash={3})", consumerName, usageKind, timeOut, GetHashCode());
			
			IDisposable modemReleaser;
			var modemInfo = FindFreeModemAndCapture(consumerName, usageKind, timeOut, out modemReleaser);
			if (modemInfo == null)
			{
				TraceHlp2.Write("Свободного модема для '{0}' в режиме {1} не оказалось (managerHash={2})", consumerName, usageKind, GetHashCode());
				return null;
			}

			TraceHlp2.Write("Захвачен модем {0} для '{1}' в режиме {2} (managerHash={3})", 
				modemInfo.DisplayString(),
				consumerName,
				usageKind,
				GetHashCode()
			);

			return new ModemCapture(modemInfo, modemReleaser);
		}
		/// <summary>
		/// Each pass re-reads the current pool, captures the first free match, or marks demand and
		/// waits for a release pulse or the deadline.
		/// </summary>
		private ModemInfo FindFreeModemAndCapture(string consumerName, ModemUsageKind usageKind, TimeSpan timeOut, out IDisposable releaser)
		{
			releaser = null;
			var timeExpires = DateTime.UtcNow + timeOut;
			lock (locker)
			{
				while (true)
				{
					// UsageKind is tested as flags: a modem qualifies if its kind shares any bit
					// with the requested kind.
					var consumerModems = modems.Where(_modem =>
							_modem.ConsumerInfo.Name == consumerName && (_modem.UsageKind & usageKind) != 0);

					var modem = consumerModems.FirstOrDefault(_modem => !_modem.IsCaptured);
					if (modem != null)
					{
						modem.IsCaptured = true;
						modem.IsCaptureRequested = false;
						// The releaser gets the pool entry, not the clone, so its release clears
						// the real flag.
						releaser = new ModemReleaser(modem, this);
						return Clone(modem);
					}

					// The request flag is raised on every matching modem, and it is cleared only
					// on the one that gets captured.
					foreach (var m in consumerModems)
						m.IsCaptureRequested = true;

					var now = DateTime.UtcNow;
					// Monitor.Wait releases locker while waiting and returns false on timeout. A
					// zero timeout returns null after one pass. A pulse loops back and recomputes
					// the time left.
					if (now >= timeExpires || !Monitor.Wait(locker, timeExpires - now))
						return null;
				}
			}
		}
		private void ReleaseModem(ModemInfo modem)
		{
			lock (locker)
			{
				modem.IsCaptured = false;
				// SetModems may have put a new entry for this port in the pool meanwhile.
				foreach (var m in modems.Where(x => IsSamePort(x, modem.ServerInfo, modem.PortName)))
					m.IsCaptured = false;
				// PulseAll wakes every waiter; each re-checks the pool itself and goes back to
				// waiting if the freed modem does not match its consumer or kind.
				Monitor.PulseAll(locker);
			}
			TraceHlp2.Write("Отпущен модем {0}, hash={1} (managerHash={2})", modem.DisplayString(), modem.GetHashCode(), GetHashCode());
		}

		/// <summary>
		/// Errors are logged and rethrown unchanged.
		/// </summary>
		public string GetConfigurationXml()
		{
			try
			{
				lock (locker)
				{
					return XmlSerialization2.SaveToText(configuration);
				}
			}
			catch (Exception exc)
			{
				TraceHlp2.WriteException(exc);
				throw;
			}
		}
		/// <summary>
		/// Parsing and saving run before the fields are swapped, so if either throws, the old
		/// configuration and pool stay in place. The new entries start uncaptured, so modems held
		/// by live captures become capturable again; their later release still finds the port
		/// through IsSamePort.
		/// </summary>
		public void SetConfigurationXml(string configurationXml)
		{
			try
			{
				lock (locker)
				{
					var configuration = XmlSerialization2.LoadFromText<Configuration>(configurationXml);
					var modems = ParseConfiguration(configuration);
					XmlSerialization2.Save(configuration, FileStreamInfo.WithFilename(configPath).WithFormating());
					this.configuration = configuration;
					this.modems = modems;
				}
			}
			catch (Exception exc)
			{
				TraceHlp2.WriteException(exc);
				throw;
			}
		}
		
		public override object InitializeLifetimeService()
		{
			return null;	// бесконечное время жизни
		}

		/// <summary>
		/// Being serializable, the capture is copied by value to a remote caller along with the
		/// cloned ModemInfo. The releaser is a MarshalByRefObject, so it stays in the manager's
		/// domain and is called through a proxy.
		/// </summary>
		[Serializable]
		private class ModemCapture : IModemCapture, IDisposable, IDeserializationCallback
		{
			private ModemInfo modemInfo;
			private IDisposable releaser;

			internal ModemCapture(ModemInfo modemInfo, IDisposable releaser)
			{
				this.modemInfo = modemInfo;
				this.releaser = releaser;

				TraceHlp2.Write("Создан ModemCapture({0})", modemInfo.DisplayString());
			}
			public ModemInfo ModemInfo
			{
				get { return modemInfo; }
			}
			public void Dispose()
			{
				TraceHlp2.Write("Вызван Dispose для ModemCapture({0})", modemInfo.DisplayString());

				// A using block on null calls nothing, so a second Dispose does not reach the
				// releaser again.
				using (releaser)
					releaser = null;
			}
			public void OnDeserialization(object sender)
			{
			}
		}
		private class ModemReleaser : MarshalByRefObject, IDisposable
		{
			private static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(10);
			private static readonly TimeSpan SponsorshipTimeout = TimeSpan.FromSeconds(5);

			private ModemInfo modem;
			private ModemManager manager;

			public ModemReleaser(ModemInfo modem, ModemManager manager)
			{
				this.modem = modem;
				this.manager = manager;

				TraceHlp2.Write("Создан ModemReleaser({0}, hash={1}, modemHash={2}, managerHash={3})",
					modem.DisplayString(), GetHashCode(), modem.GetHashCode(), manager.GetHashCode());
			}
			/// <summary>
			/// Clearing modem after the first call makes any later Dispose do nothing, so the pool
			/// entry is released at most once per releaser.
			/// </summary>
			public void Dispose()
			{
				if (modem != null)
				{
					TraceHlp2.Write("Вызван Dispose для ModemReleaser({0}, hash={1}, modemHash={2}, managerHash={3})",
						modem.DisplayString(), GetHashCode(), modem.GetHashCode(), manager.GetHashCode());

					manager.ReleaseModem(modem);
					modem = null;
					manager = null;
				}
			}
		}
	}

	static class ModemInfoHlp
	{
		/// <summary>
		/// Host and port are shown as given, e.g. "Srv:9000/COM3". Without a ServerInfo the result
		/// is "/COM3".
		/// </summary>
		public static string DisplayString(this ModemInfo modemInfo)
		{
			return string.Format("{0}/{1}",
				modemInfo.ServerInfo != null ? string.Format("{0}:{1}", modemInfo.ServerInfo.Host, modemInfo.ServerInfo.Port) : "",
				modemInfo.PortName
			);
		}

		/// <summary>
		/// The host is lowercased, e.g. ("Srv", 9000, "/dev/ttyS2") gives "srv:9000//dev/ttyS2".
		/// </summary>
		public static string GetModemId(string serverHost, int serverPort, string portName)
		{
			return string.Format("{0}:{1}/{2}",
				(serverHost.OrDefault("")).ToLowerInvariant(),
				serverPort,
				portName.OrDefault("")
			);
		}
	}
}
