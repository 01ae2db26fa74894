/*
 * Read-interval and retry limits for live and archived subscription data, with defaults of 30
 * seconds, one hour, 100 retries and 5 minutes. Each TimeSpan property is marked XmlIgnore and
 * paired with a hidden string property that carries its XmlElement, so the XML holds the TimeSpan
 * text while data contracts use the typed value. Category, DisplayName and Description label the
 * values for a property grid, and Browsable(false) keeps the string twins out of it.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	[DataContract]
	public class LPortCommonServerSettings
	{
		private TimeSpan _MinDaAdviseReadInterval = TimeSpan.FromSeconds(30.0);

		private TimeSpan _MinHdaAdviseReadInterval = TimeSpan.FromHours(1.0);

		private int _HdaReReadOnFailCount = 100;

		private TimeSpan _HdaReReadOnFailInterval = TimeSpan.FromMinutes(5.0);

		[DataMember]
		[XmlIgnore]
		[Category("Настройки чтения мгновенных данных")]
		[DisplayName("Мгновенные данные. Интервал чтения")]
		[Description("Ограничение минимального интервала чтения мгновенных данных по подписке, чч:мм:сс")]
		public TimeSpan MinDaAdviseReadInterval
		{
			get
			{
				return _MinDaAdviseReadInterval;
			}
			set
			{
				_MinDaAdviseReadInterval = value;
			}
		}

		/// <summary>
		/// Writes TimeSpan text, such as "00:00:30" for the default, and parses it back. Malformed
		/// text makes TimeSpan.Parse throw while the XML is read.
		/// </summary>
		[XmlElement("MinDaAdviseReadInterval")]
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string MinDaAdviseReadInterval_ForXml
		{
			get
			{
				return MinDaAdviseReadInterval.ToString();
			}
			set
			{
				MinDaAdviseReadInterval = TimeSpan.Parse(value);
			}
		}

		[DataMember]
		[XmlIgnore]
		[Category("Настройки чтения архивных данных")]
		[DisplayName("Архивные данные. Интервал чтения")]
		[Description("Ограничение минимального интервала чтения архивных данных по подписке, чч:мм:сс")]
		public TimeSpan MinHdaAdviseReadInterval
		{
			get
			{
				return _MinHdaAdviseReadInterval;
			}
			set
			{
				_MinHdaAdviseReadInterval = value;
			}
		}

		[XmlElement("MinHdaAdviseReadInterval")]
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string MinHdaAdviseReadInterval_ForXml
		{
			get
			{
				return MinHdaAdviseReadInterval.ToString();
			}
			set
			{
				MinHdaAdviseReadInterval = TimeSpan.Parse(value);
			}
		}

		/// <summary>
		/// An int needs no string twin, so this property carries its XmlElement directly.
		/// </summary>
		[DataMember]
		[Category("Настройки чтения архивных данных")]
		[DisplayName("Архивные данные. Количество попыток чтения при ошибке")]
		[Description("Количество попыток вычитывания архивных данных при ошибке чтения по подписке, чч:мм:сс")]
		[XmlElement("HdaReReadOnFailCount")]
		public int HdaReReadOnFailCount
		{
			get
			{
				return _HdaReReadOnFailCount;
			}
			set
			{
				_HdaReReadOnFailCount = value;
			}
		}

		[DataMember]
		[XmlIgnore]
		[Category("Настройки чтения архивных данных")]
		[DisplayName("Архивные данные. Интервал перечитывания при ошибке")]
		[Description("Интервал перечитывания архивных данных при ошибке чтения по подписке, чч:мм:сс")]
		public TimeSpan HdaReReadOnFailInterval
		{
			get
			{
				return _HdaReReadOnFailInterval;
			}
			set
			{
				_HdaReReadOnFailInterval = value;
			}
		}

		/// <summary>
		/// Uses the same round trip as the other string twins, so the five-minute default is
		/// written as "00:05:00".
		/// </summary>
		[XmlElement("HdaReReadOnFailInterval")]
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string HdaReReadOnFailInterval_ForXml
		{
			get
			{
				return HdaReReadOnFailInterval.ToString();
			}
			set
			{
				HdaReReadOnFailInterval = TimeSpan.Parse(value);
			}
		}
	}
}
