/*
 * Keeps the OPC server's settings, device list and license files on disk and presents them to
 * configuration clients through ILPortOpcServerConfigurator. Settings are loaded once in the
 * constructor and swapped as a whole in SetSettings. The device list is an array that is replaced,
 * never edited in place, under deviceInfos_Locker. Each update converts it to a DataTable, merges
 * the client's changes, converts it back, saves the file and then publishes the new array.
 * Licenses are read from a directory through a 35-second text cache. Runtime per-device data comes
 * from Factory.Current.DataSource.
 */
namespace Dormevan.LPort.OpcServer {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using Dormevan.AtModem;
	using Dormevan.LPort.OpcServer;
	using Dormevan.LPort.OpcServer.Interface;
	using Dormevan.LPort.Protocol;
	using Dormevan.ModemManagement.Interface;
	using Dormevan.Opc;
	using Dormevan.Opc.Diagnostics;
	using TorteBex.Library;

	public class LPortServerConfigurator : ILPortOpcServerConfigurator
	{
		private string settingsPath;
		/// <summary>
		/// Volatile because ServerSettings reads it without a lock while SetSettings replaces it
		/// under settings_SetLocker.
		/// </summary>
		private volatile LPortServerSettings settings;

		/// <summary>
		/// Target of every device-list save. Open and SetConfigSavePath change it under
		/// deviceInfos_Locker.
		/// </summary>
		private string deviceConfigFilePath;

		public LPortServerConfigurator(string settingsPath = null)
		{
			// A null argument falls back to Settings.config, mapped through
			// ApplicationHlp.MapPath.
			if (settingsPath == null)
				settingsPath = ApplicationHlp.MapPath("Settings.config");

			this.settingsPath = settingsPath;

			// Only the save path is set here; deviceInfos stays empty until Open loads a file.
			this.deviceConfigFilePath = ApplicationHlp.MapPath("DeviceList.config");

			var loadedSettings = LoadSettings<LPortServerSettings>(settingsPath);
			// LoadSettings returns null when the file is missing or fails to parse. Defaults are
			// then built, and six connection fields are copied from ConnectionSettings.config.
			if (loadedSettings == null)
			{
				loadedSettings = new LPortServerSettings();
				// LoadConnectionSettings never returns null; on a missing or failing file it
				// returns a fresh ConnectionSettings, so the copies below cannot dereference null.
				var connSettings = LoadConnectionSettings(TorteBex.Library.ApplicationHlp.MapPath("ConnectionSettings.config"));
				loadedSettings.ConnectionSettings.Port = connSettings.Port;
				loadedSettings.ConnectionSettings.RequestTimeout = connSettings.RequestTimeout;
				loadedSettings.ConnectionSettings.ModemManager = connSettings.ModemManager;
				loadedSettings.ConnectionSettings.EnableUdpSosListener = connSettings.EnableUdpSosListener;
				loadedSettings.ConnectionSettings.UdpSosListenerPort = connSettings.UdpSosListenerPort;
				loadedSettings.ConnectionSettings.UdpLocalPort = connSettings.UdpLocalPort;
			}
			this.settings = loadedSettings;
		}

		private object settings_SetLocker = new object();

		/// <summary>
		/// Устанавливает данные конфигурации устройств.
		/// </summary>
		/// <param name="configPath">Путь к файлу конфигурации устройств.</param>
		/// <exception cref="System.Exception">- возникло исключение в процессе чтения файла конфигурации.
		/// 
		/// <list type="table">
		/// <item>
		/// <term>DirectoryNotFoundException</term>
		/// <description>- Не существует каталог, в котором выполняется попытка создания файла <paramref name="configPath">configPath</paramref>.</description>
		/// </item>
		/// </list>
		/// </exception>
		public void Open(string configPath)
		{
			// Reading happens before the lock, so slow file I/O does not block readers. If loading
			// throws, both the list and the save path stay unchanged.
			var new_deviceInfos = LoadDeviceInfoList(configPath);

			lock (deviceInfos_Locker)
			{
				// The list and its path are swapped together, so a later save goes to the file
				// this list came from.
				this.deviceInfos = new_deviceInfos;
				this.deviceConfigFilePath = configPath;
			}
		}

		/// <summary>
		/// Устанавливает путь для сохранения конфигурации устройств.
		/// </summary>
		/// <param name="configPath">Путь к файлу конфигурации устройств.</param>
		public void SetConfigSavePath(string configPath)
		{
			lock (deviceInfos_Locker)
			{
				this.deviceConfigFilePath = configPath;
			}
		}

		/// <summary>
		/// Starts empty; the array is always replaced as a whole, so a reference handed out by
		/// DeviceInfoList is never changed afterwards.
		/// </summary>
		private DeviceInfo[] deviceInfos = Array<DeviceInfo>.Empty;
		private object deviceInfos_Locker = new object();

		/// <summary>
		/// Получает список доступных устройств.
		/// </summary>
		public DeviceInfo[] DeviceInfoList
		{
			get
			{
				// The lock guards only the reference read; callers receive the shared array
				// itself.
				lock (this.deviceInfos_Locker)
					return this.deviceInfos;
			}
		}

		private static DeviceInfo[] LoadDeviceInfoList(string path)
		{
			var rootElement = XmlSerialization2.Load<DeviceInfoList>(path);

			foreach (DeviceInfo dev in rootElement.Devices)
			{
				// Devices with an empty Id get a new Guid in memory only. It reaches disk only at
				// the next save, so until then each reload produces different Ids.
				if (dev.Id == Guid.Empty)
					dev.Id = Guid.NewGuid();
			}

			return rootElement.Devices;
		}

		private static void SaveDeviceInfoList(string path, DeviceInfo[] deviceInfos)
		{
			// Writes the array wrapped in a DeviceInfoList root element, using formatted output.
			XmlSerialization2.Save(
				new DeviceInfoList() { Devices = deviceInfos },
				FileStreamInfo.WithFilename(path).WithFormating());
		}

		#region ILPortOpcServerConfigurator Members

		/// <summary>
		/// Возвращает список устройств (для старого клиента).
		/// </summary>
		/// <returns>Список устройств (для старого клиента).</returns>
		public IEnumerable<ILPortDevice> GetDeviceList()
		{
			// Lazy query: the wrappers are created when the caller enumerates, from DataSource's
			// device states at that moment.
			return
				from deviceState in Factory.Current.DataSource.DeviceStates
				select (ILPortDevice)new DeviceStateWrapper(deviceState);
		}

		/// <summary>
		/// Сохраняет список устройств (для старого клиента).
		/// </summary>
		/// <param name="deviceListTable">Список устройств.</param>
		public void UpdateDeviceList(IEnumerable<ILPortDevice> deviceListTable)
		{
			// Every incoming device is traced before conversion.
			foreach (var d in deviceListTable)
				TraceHlp2.AddMessage("{0} {1} {2} {3}", d.Id, d.Name, d.Url, d.IsChanged);

			var deviceInfoList = DevicesToDeviceInfoList(deviceListTable);
			// The file is written first, so if saving throws, the in-memory list still matches the
			// old file.
			SaveDeviceInfoList(this.deviceConfigFilePath, deviceInfoList);
			this.deviceInfos = deviceInfoList;
		}

		/// <summary>
		/// Возвращает список устройств.
		/// </summary>
		/// <returns>Список устройств.</returns>
		internal DataTable GetDeviceListTable()
		{
			lock (this.deviceInfos_Locker)
			{
				// The base columns come from the stored device list. Runtime columns are appended
				// below and filled only for rows that have a matching live device state.
				DataTable result = DeviceInfoListToTable(deviceInfos);

				// Indexes live states by Id so that each row lookup is a dictionary hit.
				var deviceStateById = Factory.Current.DataSource.DeviceStates.ToDictionary(deviceState => deviceState.Id);

				DataColumn isConfigRead_Column = new DataColumn("IsConfigRead", typeof(bool));
				DataColumn status_Column = new DataColumn("Status", typeof(string));
				DataColumn queuePosition_Column = new DataColumn("QueuePosition", typeof(int));
				DataColumn lastCallError_Column = new DataColumn("LastCallError", typeof(string));
				DataColumn lastCallFinishTime_Column = new DataColumn("LastCallFinishTime", typeof(DateTime));
				DataColumn lastSuccessCallFinishTime_Column = new DataColumn("LastSuccessCallFinishTime", typeof(DateTime));
				DataColumn totalCallsCount_Column = new DataColumn("TotalCallsCount", typeof(int));
				DataColumn failedCallsCount_Column = new DataColumn("FailedCallsCount", typeof(int));
				DataColumn nativeStatAdviseDeep_Column = new DataColumn("NativeStatAdviseDeep", typeof(DateTime));
				DataColumn roundTripDelay_Column = new DataColumn("TransportRoundTripDelay", typeof(TimeSpan));
				DataColumn deviceTimeDelta_Column = new DataColumn("DeviceTimeDelta", typeof(TimeSpan));
				DataColumn realDeviceTimeDelta_Column = new DataColumn("RealDeviceTimeDelta", typeof(TimeSpan));
				DataColumn lastTimeSyncTime_Column = new DataColumn("LastTimeSyncTime", typeof(DateTime));
				DataColumn sentBytes_Column = new DataColumn("SentBytes", typeof(int));
				DataColumn receivedBytes_Column = new DataColumn("ReceivedBytes", typeof(int));
				result.Columns.Add(isConfigRead_Column);
				result.Columns.Add(status_Column);
				result.Columns.Add(queuePosition_Column);
				result.Columns.Add(lastCallError_Column);
				result.Columns.Add(lastCallFinishTime_Column);
				result.Columns.Add(lastSuccessCallFinishTime_Column);
				result.Columns.Add(totalCallsCount_Column);
				result.Columns.Add(failedCallsCount_Column);
				result.Columns.Add(nativeStatAdviseDeep_Column);
				result.Columns.Add(roundTripDelay_Column);
				result.Columns.Add(deviceTimeDelta_Column);
				result.Columns.Add(realDeviceTimeDelta_Column);
				result.Columns.Add(lastTimeSyncTime_Column);
				result.Columns.Add(sentBytes_Column);
				result.Columns.Add(receivedBytes_Column);

				var queuesByName = Factory.Current.DataSource.GetQueuesByName();

				// All queue positions are fetched once per queue, not once per row.
				var queuePositionsByQueueName = queuesByName.ToDictionary(
					pair => pair.Key,
					pair => pair.Value.GetAllQueuePositions()
					);
				foreach (DataRow row in result.Rows)
				{
					// Rows whose Id has no live state keep the defaults or DBNull in the runtime
					// columns.
					LPortDeviceState deviceState = deviceStateById.FindObject((Guid)row["Id"]);
					if (deviceState != null)
					{
						string queueName = Factory.Current.DataSource.GetQueueNameForDevice(deviceState);

						// The position is looked up through the device's queue name and then that
						// queue's position map. When no position is found, it stays null.
						int? queuePosition =
							NullableHlp._n(
								NullableHlp._n(queueName, _queueName => queuePositionsByQueueName.FindObject(queueName)),
								_queuePositions => _queuePositions.FindValue(deviceState));

						row[isConfigRead_Column] = deviceState.Config != null;
						// GetStatus is told whether the device currently holds a queue position.
						row[status_Column] = deviceState.GetStatus((queuePosition != null));
						row[queuePosition_Column] = queuePosition.HasValue ? (object)queuePosition.GetValueOrDefault() : DBNull.Value;
						row[lastCallError_Column] = deviceState.LastCallError == null ? DBNull.Value : (object)deviceState.LastCallError.Message;
						row[lastCallFinishTime_Column] = deviceState.LastCallFinishTime.HasValue ? (object)deviceState.LastCallFinishTime.GetValueOrDefault() : DBNull.Value;
						row[lastSuccessCallFinishTime_Column] = deviceState.LastSuccessCallFinishTime.HasValue ? (object)deviceState.LastSuccessCallFinishTime.GetValueOrDefault() : DBNull.Value;
						row[totalCallsCount_Column] = deviceState.TotalCallsCount;
						row[failedCallsCount_Column] = deviceState.FailedCallsCount;
						row[nativeStatAdviseDeep_Column] = deviceState.NativeStatAdviseDeep.HasValue ? (object)deviceState.NativeStatAdviseDeep.GetValueOrDefault() : DBNull.Value;
						row[roundTripDelay_Column] = deviceState.RoundTripDelay == null ? DBNull.Value : (object)deviceState.RoundTripDelay.GetValueOrDefault();
						row[deviceTimeDelta_Column] = deviceState.DisplayDeviceTimeDelta == null ? DBNull.Value : (object)deviceState.DisplayDeviceTimeDelta.GetValueOrDefault();
						row[realDeviceTimeDelta_Column] = deviceState.DeviceTimeDelta == null ? DBNull.Value : (object)deviceState.DeviceTimeDelta.GetValueOrDefault();
						row[lastTimeSyncTime_Column] = deviceState.LastTimeSyncTime.HasValue ? (object)deviceState.LastTimeSyncTime.GetValueOrDefault() : DBNull.Value;
						row[sentBytes_Column] = deviceState.SentBytes;
						row[receivedBytes_Column] = deviceState.ReceivedBytes;
					}
				}

				// Accepting changes leaves the returned table with no pending edits. A client's
				// later GetChanges then yields only its own edits, which UpdateDeviceListTable
				// merges.
				result.AcceptChanges();

				return result;
			}
		}


		/// <summary>
		/// Сохраняет список устройств.
		/// </summary>
		/// <param name="deviceListTable">Список устройств.</param>
		private void UpdateDeviceList(DataTable deviceListTable)
		{
			try
			{
				// Exceptions are traced and rethrown unchanged.
				UpdateDeviceListTable(deviceListTable);
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}


		/// <summary>
		/// Сохраняет список устройств.
		/// </summary>
		/// <param name="deviceListTableZipStream">Список устройств, запакованный в zip.</param>
		private void UpdateDeviceListZip(System.IO.Stream deviceListTableZipStream)
		{
			try
			{
				// The stream is disposed here, whether or not deserialization succeeds.
				using (deviceListTableZipStream)
				{
					DataTable deviceListTable = XmlSerialization2.LoadFromZip<DataTable>(deviceListTableZipStream);
					UpdateDeviceListTable(deviceListTable);
				}
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}


		/// <summary>
		/// Сохраняет список устройств.
		/// </summary>
		/// <param name="deviceListTable">Список устройств.</param>
		private void UpdateDeviceListTable(DataTable deviceListTable)
		{
			lock (this.deviceInfos_Locker)
			{
				// The server's current list is rebuilt as a table, so the client's table only
				// contributes its changed rows.
				DataTable deviceInfoTable = DeviceInfoListToTable(this.deviceInfos);

				DataTable deviceListTableChanges = deviceListTable.GetChanges();
				// GetChanges returns null when nothing was edited; the list is then re-saved as it
				// is.
				if (deviceListTableChanges != null)
				{
					// Merge matches rows on the primary key Id, so edited rows overwrite and new
					// Ids are added. For example, a client renaming device X changes only X's
					// Name.
					deviceInfoTable.Merge(deviceListTableChanges);
					deviceInfoTable.AcceptChanges();
				}
				DeviceInfo[] deviceInfos = TableToDeviceInfoList(deviceInfoTable);
				// Saving precedes publishing, so a failed write leaves the published list
				// untouched.
				SaveDeviceInfoList(this.deviceConfigFilePath, deviceInfos);
				this.deviceInfos = deviceInfos;
			}
		}

		string ILPortOpcServerConfigurator.OpcName()
		{
			// Passport.config is read on every call; nothing is cached.
			OpcPassport passport = OpcPassport.Load(ApplicationHlp.MapPath("Passport.config"));
			return passport.AppName;
		}			

		#endregion

		#region Авторизация
		private string CheckUser(String login, String password)
		{
			return "ok";
		}

		private string CheckUserToken(String login, IntPtr token)
		{
			return "ok";
		}
		#endregion

		#region Лицензии

		public LPortLicenseInfo[] GetLicenseInfos()
		{
			// Each call gets fresh objects deserialized from the cache text, so setting Status
			// below does not alter the cache.
			var licenseInfos = LicensesCache_Load();

			// Status is judged against the current date, dongle presence and the current device
			// count.
			var deviceLimitsValidityChecker = new LPortServerConstrainableInfo()
			{
				DongleGetters = new Func<String[], Boolean>[] { Dormevan.LPort.OpcServer.Dongles.Guardant.DongleExists },
				CurrentDate = DateTime.Now,
				DeviceCount = this.DeviceInfoList.Length,
			};

			foreach (var info in licenseInfos)
			{
				// This overrides the Ok or Incorrect status that LoadLicenses set from the
				// signature check.
				info.Status = deviceLimitsValidityChecker.GetLicenseStatus(info);
			}

			// Если лицензий хватает на все устройства - лицензии без устройств считаются действительными.
			int? deviceLimitsSum = licenseInfos
				.Where(info => info.Status.Status == LicenseStatus.Ok || info.Status.Status == LicenseStatus.NoDevices)
				.Sum(info => info.DeviceLimit);
			// Example: 7 devices, license A is Ok with limit 5 and license B is NoDevices with
			// limit 3. The sum is 8, and 7 <= 8, so B becomes Ok.
			if (deviceLimitsValidityChecker.DeviceCount <= deviceLimitsSum)
			{
				foreach (var info in licenseInfos)
				{
					if (info.Status.Status == LicenseStatus.NoDevices)
						info.Status = new LPortLicenseStatus(LicenseStatus.Ok);
				}
			}

			return licenseInfos;
		}

		/// <summary>
		/// True, если ключ защиты или лицензии с устройствами исключающих друг друга лицензия ещё действительна.
		/// Иначе false.
		/// </summary>
		public bool IsLicenseValid
		{
			get { return Factory.Current.DataSource.IsLicenseValid; }
		}

		private string cachedLicenses;
		/// <summary>
		/// Int32.MinValue marks the cache as stale, so the first call loads from disk.
		/// </summary>
		private int cachedLicenses_lastUpdateTick = Int32.MinValue;
		private object cachedLicenses_locker = new object();
		private LPortLicenseInfo[] LicensesCache_Load()
		{
			lock (this.cachedLicenses_locker)
			{
				// Reloads when the last load is more than 35 seconds older than the current
				// Environment.TickCount.
				if (this.cachedLicenses_lastUpdateTick < Environment.TickCount - (int)TimeSpan.FromSeconds(35d).TotalMilliseconds)
				{
					var licInfos = LoadLicenses(ApplicationHlp.MapPath(licensesDirName));
					// Stored as XML text, so each caller can get independent copies.
					this.cachedLicenses = XmlSerialization2.SaveToText(licInfos);
					this.cachedLicenses_lastUpdateTick = Environment.TickCount;
				}
				return XmlSerialization2.LoadFromText<LPortLicenseInfo[]>(this.cachedLicenses);
			}
		}
		private void LicensesCache_UpdateHint()
		{
			lock (this.cachedLicenses_locker)
			{
				// Marks the cache stale; the next LicensesCache_Load rereads the directory.
				this.cachedLicenses_lastUpdateTick = Int32.MinValue;
			}
		}

		private static LPortLicenseInfo[] LoadLicenses(String dir)
		{
			List<LPortLicenseInfo> result = new List<LPortLicenseInfo>();
			// A missing directory yields an empty array.
			if (System.IO.Directory.Exists(dir))
			{
				string[] files = System.IO.Directory.GetFiles(dir, "*" + licensePathExtension);
				var existsIds = new Dictionary<Guid, Boolean>();
				foreach (string file in files)
				{
					try
					{
						string xml = System.IO.File.ReadAllText(file);
						var info = XmlSerialization2.LoadFromText<LPortLicenseInfo>(xml);
						// When several files share an Id, only the first file enumerated is used.
						if (existsIds.ContainsKey(info.Id))
							continue;
						existsIds[info.Id] = true;
						try
						{
							// A failed signature check does not drop the license. It is kept with
							// status Incorrect and the exception message.
							CheckLicense(xml);
							info.Status = new LPortLicenseStatus(LicenseStatus.Ok);
						}
						catch (Exception e)
						{
							info.Status = new LPortLicenseStatus(LicenseStatus.Incorrect, e.Message);
						}
						result.Add(info);
					}
					catch (Exception ex)
					{
						// Unreadable or unparsable files are traced and skipped, so one bad file
						// does not stop the others loading.
						TraceHlp2.WriteException(ex);
					}
				}
			}
			return result.ToArray();
		}


		private void AddLicense(String licenseXml)
		{
			try
			{
				var info = XmlSerialization2.LoadFromText<LPortLicenseInfo>(licenseXml);
				// The file name comes from the license Id, so adding a license with an existing Id
				// overwrites that file.
				string filepath = GetLicenseFilePath(info.Id);

				string dir = System.IO.Path.GetDirectoryName(filepath);
				if (!System.IO.Directory.Exists(dir))
				{
					System.IO.Directory.CreateDirectory(dir);
				}

				// The signature is not checked here; it is checked when LoadLicenses reads the
				// file.
				System.IO.File.WriteAllText(filepath, licenseXml);

				// Invalidated only after a successful write, so the new license shows on the next
				// GetLicenseInfos.
				LicensesCache_UpdateHint();
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}

		private void RemoveLicenses(Guid[] ids)
		{
			try
			{
				// Deletions are applied in order. If one throws, earlier deletions stay, later
				// ones are skipped, and the exception is rethrown.
				foreach (var id in ids)
				{
					System.IO.File.Delete(GetLicenseFilePath(id));
					LicensesCache_UpdateHint();
				}
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}

		private static String GetLicenseFilePath(Guid licenseId)
		{
			// Builds Licenses/{Id}.zalnovo_license under the application path; both AddLicense and
			// RemoveLicenses use this path.
			return System.IO.Path.Combine(ApplicationHlp.MapPath(licensesDirName), String.Format("{0}{1}", licenseId.ToString(), licensePathExtension));
		}

		private const String licensePathExtension = ".zalnovo_license";
		private const String licensesDirName = "Licenses";

		private static void CheckLicense(String licenseXml)
		{
			// Any failure, including key import, malformed XML or a missing Signature element, is
			// rethrown as one "not genuine" exception with the cause attached.
			try
			{
				var rsa = System.Security.Cryptography.RSA.Create();
				// Imports the public RSA key from its XML form.
				rsa.FromXmlString(SignKey);
				if (!CheckSignature(licenseXml, rsa))
				{
					throw new Exception("Цифровая подпись не соответствует документу");
				}
			}
			catch (Exception e)
			{
				throw new Exception("Лицензия не является подлинной", e);
			}
		}

		private const String SignKey = "<RSAKeyValue><Modulus>qttMD+RQ7F5qSzv8kZ4Ec+hzPQBV8zLQwjKPI2x141oCa+o8xBdkU8/LXAtAncNSmp8iyK+dnE6OkAJNOYztdSnL5HGaYVSpF/axpDt+jUgzBq8wUJloQuliv4Or7lfyc6L73tclWe157hYjcd6/iQ4URK5fJ1fZd3EwdlnCjaM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Verifies the first Signature element in the document against the given key. If there is
		/// none, nodeList[0] is null and loading the signature throws, which CheckLicense reports
		/// as not genuine.
		/// </summary>
		private static bool CheckSignature(string xml, System.Security.Cryptography.AsymmetricAlgorithm key)
		{
			// Create a new XML document.
			var xmlDocument = new System.Xml.XmlDocument();
			xmlDocument.LoadXml(xml);

			// Create a new SignedXml object and pass it
			// the XML document class.
			var signedXml = new System.Security.Cryptography.Xml.SignedXml(xmlDocument);

			// Find the "Signature" node and create a new
			// XmlNodeList object.
			System.Xml.XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

			// Load the signature node.
			signedXml.LoadXml((System.Xml.XmlElement)nodeList[0]);

			// Check the signature and return the result.
			return signedXml.CheckSignature(key);
		}

		#endregion

		/// <summary>
		/// Формирует таблицу на основе списка устройств.
		/// </summary>
		/// <param name="deviceInfos">Список устройств.</param>
		/// <returns></returns>
		private static DataTable DeviceInfoListToTable(DeviceInfo[] deviceInfos)
		{
			// Id is the primary key, which lets Merge in UpdateDeviceListTable match rows; Name is
			// declared unique.
			DataTable table = new DataTable("Devices");

			DataColumn id_Column = new DataColumn("Id", typeof(Guid)) { DefaultValue = Guid.Empty };
			DataColumn name_Column = new DataColumn("Name", typeof(String)) { Unique = true };
			DataColumn url_Column = new DataColumn("Url", typeof(String));
			DataColumn changeTick_Column = new DataColumn("ChangeTick", typeof(Int32)) { DefaultValue = 0 };
			DataColumn isSosEnabled_Column = new DataColumn("IsSosEnabled", typeof(Boolean)) { DefaultValue = false };
			DataColumn isEnabled_Column = new DataColumn("IsEnabled", typeof(Boolean)) { DefaultValue = false };
			DataColumn isLogEnabled_Column = new DataColumn("IsLogEnabled", typeof(Boolean)) { DefaultValue = false };

			// While loading data, constraints are suspended. Rows, including ones with duplicate
			// names, are added first and checked together in EndLoadData.
			table.BeginLoadData();
			table.Columns.Add(id_Column);
			table.Columns.Add(name_Column);
			table.Columns.Add(url_Column);
			table.Columns.Add(changeTick_Column);
			table.Columns.Add(isSosEnabled_Column);
			table.Columns.Add(isEnabled_Column);
			table.Columns.Add(isLogEnabled_Column);
			table.PrimaryKey = new DataColumn[] { id_Column };
			// Rows are ordered by Name for display.
			foreach (DeviceInfo deviceInfo in deviceInfos.OrderBy(d => d.Name))
			{
				DataRow tableRow = table.NewRow();

				tableRow[id_Column] = deviceInfo.Id;
				tableRow[name_Column] = deviceInfo.Name;
				tableRow[url_Column] = deviceInfo.Url;
				tableRow[changeTick_Column] = deviceInfo.ChangeTick;
				tableRow[isSosEnabled_Column] = deviceInfo.IsSosEnabled;
				tableRow[isEnabled_Column] = deviceInfo.IsEnabled;
				tableRow[isLogEnabled_Column] = deviceInfo.IsLogEnabled;

				table.Rows.Add(tableRow);
			}
			try
			{
				// A constraint violation, such as two devices with the same Name, is only traced.
				// The table is still returned with all rows.
				table.EndLoadData();
			}
			catch (Exception err)
			{
				TraceHlp2.WriteException(err);
			}
			// Clears the Added state, so only a client's later edits count as changes.
			table.AcceptChanges();

			return table;
		}

		private static DeviceInfo[] TableToDeviceInfoList(DataTable table)
		{
			DataColumn id_Column = table.Columns["Id"];
			DataColumn name_Column = table.Columns["Name"];
			DataColumn url_Column = table.Columns["Url"];
			DataColumn changeTick_Column = table.Columns["ChangeTick"];
			DataColumn isSosEnabled_Column = table.Columns["IsSosEnabled"];
			DataColumn isEnabled_Column = table.Columns["IsEnabled"];
			DataColumn isLogEnabled_Column = table.Columns["IsLogEnabled"];

			return (from row in table.Rows.OfType<DataRow>()
					select
					new DeviceInfo()
					{
						// A DBNull or non-Guid Id gets a fresh Guid instead of failing.
						Id = row[id_Column] as Guid? ?? Guid.NewGuid(),
						Name = Convert.ToString(row[name_Column]),
						Url = Convert.ToString(row[url_Column]),
						ChangeTick = Convert.ToInt32(row[changeTick_Column]),
						IsSosEnabled = Convert.ToBoolean(row[isSosEnabled_Column]),
						IsEnabled = Convert.ToBoolean(row[isEnabled_Column]),
						IsLogEnabled = Convert.ToBoolean(row[isLogEnabled_Column]),
					}
			).ToArray();
		}

		/// <summary>
		/// Формирует список устройств на основе списка устройств клиента.
		/// </summary>
		/// <param name="devices"></param>
		/// <returns></returns>
		private static DeviceInfo[] DevicesToDeviceInfoList(IEnumerable<ILPortDevice> devices)
		{
			return
				(from dev in devices
				 select new DeviceInfo()
				 {
					 // ChangeTick is reduced to 1 or 0 from IsChanged. SOS and logging are forced
					 // on for every device from this older client format.
					 Id = dev.Id,
					 Name = dev.Name,
					 Url = dev.Url,
					 ChangeTick = dev.IsChanged ? 1 : 0,
					 IsSosEnabled = true,
					 IsEnabled = dev.IsEnabled,
					 IsLogEnabled = true,
				 }).ToArray();
		}

		private static T LoadSettings<T>(string path)
			where T : class
		{
			try
			{
				// A missing file is traced and a failed parse is traced too; both return null so
				// that the caller can fall back.
				if (File.Exists(path))
				{
					return XmlSerialization2.Load<T>(path);
				}
				TraceHlp2.Write("Не найден файл с настройками: {0}", path);
			}
			catch (Exception ex)
			{
				TraceHlp2.WriteException(ex);
			}
			return default(T);
		}

		private static ConnectionSettings LoadConnectionSettings(String path)
		{
			try
			{
				if (File.Exists(path))
				{
					// Same fallback as LoadSettings, except that defaults are returned instead of
					// null.
					return ConnectionSettings.Load(path);
				}
				TraceHlp2.Write("Не найден файл с настройками: {0}", path);
			}
			catch (Exception ex)
			{
				TraceHlp2.WriteException(ex);
			}
			return new ConnectionSettings();
		}

		public LPortServerSettings ServerSettings
		{
			// Reads the volatile field without a lock; after a failed reload in SetSettings it can
			// be null.
			get { return this.settings; }
		}

		LPortServerSettings ILPortOpcServerConfigurator.GetSettings()
		{
			try
			{
				return ServerSettings;
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}

		void ILPortOpcServerConfigurator.SetSettings(LPortServerSettings oldSettings, LPortServerSettings newSettings)
		{
			try
			{
				lock (this.settings_SetLocker)
				{
					// дампим старые настройки для истории.
					XmlSerialization2.SaveToText(oldSettings);
					XmlSerialization2.SaveToText(this.settings);

					// сохраняем новые
					XmlSerialization2.Save(
						newSettings,
						FileStreamInfo.WithFilename(this.settingsPath).WithFormating());

					// Перезагружаем.
					this.settings = LoadSettings<LPortServerSettings>(this.settingsPath);
				}
				// Listeners are notified outside the lock, after the new settings are published.
				Factory.Current.DataSource.OnServerSettingsChanged();
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}	

		private System.Xml.Linq.XElement GetOpcStateXml()
		{
			try
			{
				ServerState serverState = ServerStateCollector.CollectAllState();
				System.Xml.Linq.XDocument doc = new System.Xml.Linq.XDocument();
				// The writer must be disposed before doc.Root is read, so that its content is
				// written into the document.
				using (System.Xml.XmlWriter xmlWriter = doc.CreateWriter())
				{
					XmlSerialization2.Save(serverState, xmlWriter);
				}
				return doc.Root;
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}

		#region

		/// <summary>
		/// Возвращает конфигурацию устройства.
		/// Не для умных устройств.
		/// </summary>
		/// <param name="deviceId">Идентификатор устройства.</param>
		/// <returns>Конфигурация устройства.</returns>
		System.Xml.Linq.XElement ILPortOpcServerConfigurator.GetDeviceConfig(Guid deviceId)
		{
			// An unknown device or any failure yields an empty Config element instead of an
			// exception.
			try
			{
				LPortDeviceState deviceState = Factory.Current.DataSource.FindDeviceById(deviceId);
				if (deviceState == null)
				{
					return new System.Xml.Linq.XElement("Config");
				}
				return XmlHlp.SerializeToXElement(deviceState.SerializableConfig);
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				return new System.Xml.Linq.XElement("Config");
			}
		}

		/// <summary>
		/// Возвращает список модемов.
		/// </summary>
		/// <returns>Список модемов.</returns>
		IEnumerable<IModemInfo> ILPortOpcServerConfigurator.GetModemInfos()
		{
			try
			{
				// ToArray forces evaluation inside the try, so errors are traced here and not
				// during the caller's enumeration.
				return
					(from modem in Factory.Current.DataSource.GetModemInfos()
					 select (IModemInfo)new ModemInfoWrapper(modem)).ToArray();
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				throw;
			}
		}

		/// <summary>
		/// Устанавливает список модемов.
		/// </summary>
		/// <param name="modems">Список модемов.</param>
		void ILPortOpcServerConfigurator.UpdateModemInfos(IEnumerable<IModemInfo> modems)
		{
			TraceHlp2.AddMessage("Update modems");

			// The modem list is passed straight to DataSource; nothing is stored or saved here.
			Factory.Current.DataSource.SetModems(modems);
		}

		#endregion
	}
}
