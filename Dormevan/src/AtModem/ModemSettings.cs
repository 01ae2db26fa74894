/*
 * Holds port and modem settings that can be edited in a property grid through the Category,
 * DisplayName and DefaultValue attributes and saved with XML serialization. Each TimeSpan is
 * hidden from XML and mirrored by a string property under the same element name. That property
 * stores the ToString text, for example two minutes as 00:02:00, and reads it back with
 * TimeSpan.Parse. A shared Default instance is loaded once from a config file by the application
 * and falls back to the constructor values.
 */
namespace Dormevan.AtModem
{
  using System;
  using System.ComponentModel;
  using System.IO;
  using System.Xml.Serialization;

  using TorteBex.Library;

  [Serializable]
  public class ModemSettings
  {
    [Category("Настройки порта")]
    [DisplayName("Скорость передачи данных (бит/с)")]
    [Description("Скорость передачи данных (бит/с), которую следует использовать для передачи данных через порт")]
    [DefaultValue(57600)]
    [TypeConverter(typeof(BaudRateConverter))]
    public int BaudRate { get; set; }

    [Category("Настройки модема")]
    [DisplayName("Команда инициализации модема")]
    [DefaultValue("ATE0V1&D2&S1+CBST=71")]
    public string InitCommand { get; set; }

    [Category("Настройки модема")]
    [DisplayName("Таймаут на дозвон (чч:мм:сс)")]
    [XmlIgnore]
    [DefaultValue(typeof(TimeSpan), "00:02:00")]
    public TimeSpan CallTimeout { get; set; }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlElement("CallTimeout")]
    public string CallTimeout_ForXml
    {
      get { return CallTimeout.ToString(); }
      // If TimeSpan.Parse cannot read the text it throws, and loading the whole file then fails.
      set { CallTimeout = TimeSpan.Parse(value); }
    }

    [Category("Настройки модема")]
    [DisplayName("Таймаут на установление входящего соединения (чч:мм:сс)")]
    [XmlIgnore]
    [DefaultValue(typeof(TimeSpan), "00:01:00")]
    public TimeSpan AnswerTimeout { get; set; }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlElement("AnswerTimeout")]
    public string AnswerTimeout_ForXml
    {
      get { return AnswerTimeout.ToString(); }
      set { AnswerTimeout = TimeSpan.Parse(value); }
    }

    /// <summary>
    /// Marked XmlIgnore and not browsable, so it is never read from the file; it stays at 10 unless
    /// code assigns it.
    /// </summary>
    [Browsable(false)]
    [XmlIgnore]
    public int MaxCallRetries = 10;

    [Category("Настройки модема")]
    [DisplayName("Таймаут ожидания ответа на AT-команду (чч:мм:сс)")]
    [XmlIgnore]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan CommandTimeout { get; set; }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlElement("CommandTimeout")]
    public string CommandTimeout_ForXml
    {
      get { return CommandTimeout.ToString(); }
      set { CommandTimeout = TimeSpan.Parse(value); }
    }

    [Category("Настройки порта")]
    [DisplayName("Таймаут на посылку/получение данных (чч:мм:сс)")]
    [XmlIgnore]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan SendReceiveTimeout { get; set; }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlElement("SendReceiveTimeout")]
    public string SendReceiveTimeout_ForXml
    {
      get { return SendReceiveTimeout.ToString(); }
      set { SendReceiveTimeout = TimeSpan.Parse(value); }
    }

    [Category("Настройки модема")]
    [DisplayName("Дополнительная пауза при переходе в режим AT-команд (чч:мм:сс)")]
    [XmlIgnore]
    [DefaultValue(typeof(TimeSpan), "00:00:00.1")]
    public TimeSpan EscapeGuardTime { get; set; }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlElement("EscapeGuardTime")]
    public string EscapeGuardTime_ForXml
    {
      get { return EscapeGuardTime.ToString(); }
      set { EscapeGuardTime = TimeSpan.Parse(value); }
    }

    /// <summary>
    /// These values must match the DefaultValue attributes. XmlSerializer does not write BaudRate
    /// or InitCommand when they equal the attribute value, so a loaded file relies on this
    /// constructor to restore them.
    /// </summary>
    public ModemSettings()
    {
      InitCommand = "ATE0V1&D2&S1+CBST=71";
      BaudRate = 57600;

      CallTimeout = TimeSpan.FromMinutes(2);
      AnswerTimeout = TimeSpan.FromMinutes(1);
      CommandTimeout = TimeSpan.FromSeconds(5);
      SendReceiveTimeout = TimeSpan.FromSeconds(30);
      EscapeGuardTime = TimeSpan.FromSeconds(0.1);
    }

    private static ModemSettings GetDefault()
    {
      try
      {
        string pathToFile = ApplicationHlp.MapPath("ModemSettings.Default.config", false);
        if (File.Exists(pathToFile))
        {
          return XmlSerialization2.Load<ModemSettings>(pathToFile);
        }
      }
      catch (Exception exc)
      {
        TraceHlp2.WriteException(exc);
      }
      // Reached when the file is missing or loading threw; any exception has already been traced.
      return new ModemSettings();
    }

    /// <summary>
    /// Built once during type initialization. Readonly fixes only the reference, so any change to
    /// its properties is seen by every user of Default.
    /// </summary>
    public static readonly ModemSettings Default = GetDefault();
  }
}
