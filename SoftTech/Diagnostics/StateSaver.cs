using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SoftTech.Diagnostics
{
	/// <summary>
	/// Снимок состояния: зарегистрированные элементы сохраняются в XML (в zip - по файлу на элемент) не чаще SaveInterval;
	/// раз в RegularBackupInterval снимок копируется в каталог Backup рядом с файлом, хранится не более maxBackupCount копий.
	/// </summary>
	public class StateSaver
	{
		readonly string filePath;
		readonly int maxBackupCount;
		readonly List<KeyValuePair<string, Func<object>>> items = new List<KeyValuePair<string, Func<object>>>();
		readonly object tickLocker = new object();
		DateTime lastSave = DateTime.MinValue;
		DateTime lastBackup = DateTime.MinValue;

		public TimeSpan SaveInterval { get; set; }
		public TimeSpan RegularBackupInterval { get; set; }
		public bool CompressToZip { get; set; }

		public StateSaver(string filePath, TimeSpan saveInterval, TimeSpan backupInterval, int maxBackupCount)
		{
			this.filePath = Path.GetFullPath(filePath);
			SaveInterval = saveInterval;
			RegularBackupInterval = backupInterval;
			this.maxBackupCount = maxBackupCount;
		}

		public void RegisterItem(string name, Func<object> getter)
		{
			lock (items)
				items.Add(new KeyValuePair<string, Func<object>>(name, getter));
		}

		/// <summary>Сохраняет снимок, если прошло SaveInterval с прошлого сохранения.</summary>
		public void Tick()
		{
			lock (tickLocker)
			{
				DateTime now = DateTime.UtcNow;
				// The first Tick always saves because lastSave starts at MinValue; a clock set
				// backwards (now < lastSave) also forces a save.
				if (now - lastSave < SaveInterval && now >= lastSave)
					return;
				lastSave = now;
				Save(now);
				// The same rules apply to backups: the first Tick always backs up, and so does a
				// clock set backwards.
				if (now - lastBackup >= RegularBackupInterval || now < lastBackup)
				{
					lastBackup = now;
					Backup(now);
				}
			}
		}

		void Save(DateTime now)
		{
			KeyValuePair<string, Func<object>>[] snapshot;
			// Items are copied under the lock so that the getters run outside it and RegisterItem
			// is not blocked during a save.
			lock (items)
				snapshot = items.ToArray();
			string dir = Path.GetDirectoryName(filePath);
			Directory.CreateDirectory(dir);
			// Writing to .tmp and then moving it over the target means a failed save leaves the
			// previous file intact.
			string temp = filePath + ".tmp";
			using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
			{
				if (CompressToZip)
				{
					// Each item becomes its own entry named after its sanitized key.
					using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
						foreach (var item in snapshot)
							using (var entry = zip.CreateEntry(FileName(item.Key) + ".xml").Open())
								Collect(item, now).Save(entry);
				}
				else
				{
					// Time attributes use local time, while lastSave and lastBackup compare UTC.
					var root = new XElement("State", new XAttribute("time", now.ToLocalTime()));
					foreach (var item in snapshot)
						root.Add(Collect(item, now).Root);
					new XDocument(root).Save(stream);
				}
			}
			File.Move(temp, filePath, true);
		}

		/// <summary>Один элемент; ошибка элемента записывается вместо него и не мешает остальным.</summary>
		static XDocument Collect(KeyValuePair<string, Func<object>> item, DateTime now)
		{
			var element = new XElement("Item", new XAttribute("name", item.Key), new XAttribute("time", now.ToLocalTime()));
			try
			{
				// Exceptions from the getter or the serializer both end up in the Error element
				// below.
				object value = item.Value();
				if (value is XElement)
					element.Add(value);
				else if (value is string || value == null)
					element.Add(new XText((string)value ?? ""));
				else
				{
					var doc = new XDocument();
					using (XmlWriter writer = doc.CreateWriter())
						new XmlSerializer(value.GetType()).Serialize(writer, value);
					element.Add(doc.Root);
				}
			}
			catch (Exception ex)
			{
				element.Add(new XElement("Error", ex.ToString()));
			}
			return new XDocument(element);
		}

		static string FileName(string name)
		{
			// For example "a/b" becomes "a_b", so different names can map to the same entry name.
			var sb = new StringBuilder(name);
			foreach (char c in Path.GetInvalidFileNameChars())
				sb.Replace(c, '_');
			return sb.ToString();
		}

		void Backup(DateTime now)
		{
			string backupDir = Path.Combine(Path.GetDirectoryName(filePath), "Backup");
			Directory.CreateDirectory(backupDir);
			string name = Path.GetFileNameWithoutExtension(filePath);
			string ext = Path.GetExtension(filePath);
			// A state.xml file gives Backup/state.<yyyy-MM-dd_HH-mm-ss>.xml; two backups in the
			// same second overwrite each other.
			File.Copy(filePath, Path.Combine(backupDir, string.Format("{0}.{1:yyyy-MM-dd_HH-mm-ss}{2}", name, now.ToLocalTime(), ext)), true);
			// This timestamp format sorts by time in ordinal order, so the newest files are kept;
			// a count below 1 still keeps one.
			var old = Directory.GetFiles(backupDir, name + ".*" + ext).OrderByDescending(f => f, StringComparer.Ordinal).Skip(Math.Max(maxBackupCount, 1));
			foreach (string file in old)
				File.Delete(file);
		}
	}
}
