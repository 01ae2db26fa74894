/*
 * Holds the LAPB timing, retry and window parameters, with a shared Default loaded once from XML;
 * TimeSpan fields reach XmlSerializer only as strings through the _ForXml properties.
 */
using System;
using System.IO;
using System.ComponentModel;
using TorteBex.Library;

namespace Dormevan.IO.Lapb
{
	/// <summary>
	/// Конфигурация
	/// </summary>
	[Serializable]
	public class LapbSettings
	{
		public static readonly LapbSettings Default = GetDefault();

		/// <summary>
		/// When the file is absent or loading throws, the error is traced and the field
		/// initializers apply, so the static initializer never fails.
		/// </summary>
		private static LapbSettings GetDefault()
		{
			try
			{
				var path = ApplicationHlp.MapPath("LapbSettings.Default.config", false);
				if (File.Exists(path))
					return XmlSerialization2.Load<LapbSettings>(path);
			}
			catch (Exception err)
			{
				TraceHlp2.WriteException(err);
			}
			return new LapbSettings();
		}

		/// <summary>
		/// Example: "00:00:04" in the file parses to 4 seconds; an unparsable value throws during
		/// loading and is caught in GetDefault.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[System.Xml.Serialization.XmlElement("RetryTimeout")]
		public string RetryTimeout_ForXml { get { return RetryTimeout.ToString(); } set { RetryTimeout = TimeSpan.Parse(value); } }

		[EditorBrowsable(EditorBrowsableState.Never)]
		[System.Xml.Serialization.XmlElement("AckInterval")]
		public string AckInterval_ForXml { get { return AckInterval.ToString(); } set { AckInterval = TimeSpan.Parse(value); } }

		[System.Xml.Serialization.XmlIgnore]
		public TimeSpan RetryTimeout = TimeSpan.FromSeconds(4);

		[System.Xml.Serialization.XmlIgnore]
		public TimeSpan AckInterval = TimeSpan.FromMilliseconds(100);

		public int NumRetries = 3;

		public int WindowSize = 3;
	}
}
