/*
 * Builds the server's object graph once per process. It reads settings and the device list from
 * files mapped by ApplicationHlp, creates the LPort data source with its driver provider, and
 * wraps that source twice with different name encoders. It also subscribes the data source to
 * static OPC DA and HDA server-state events. The finished parts are exposed as read-only fields on
 * the shared Current instance.
 */
using System.Configuration;
using System.IO;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.OpcServer.Util.NameEncoders;

namespace Dormevan.LPort.OpcServer
{
    class Factory
    {
        /// <summary>
        /// Static initializers run in text order, so this encoder must stay declared above Current.
        /// Otherwise GetNameEncoder would return null while Current is being constructed.
        /// </summary>
        private static readonly INameEncoder TranslitWithSeparatorEscaper_NameEncoder =
            new CombineNameEncoder(TranslitNameEncoder.Instance, NameSeparatorEscaper.ColonSeparatorEscaper);

        public readonly LPortServerConfigurator Configurator;
        public readonly LPortDataSource DataSource;
        public readonly Dormevan.Opc.IOpcBrowser Browser;
        public readonly Dormevan.Opc.IOpcDataSource2 DataSource2;
        public readonly LPortDataSource2 DataSourceWrapper;
        public static readonly Factory Current = new Factory(); 

        public Factory()
        {
            var lportConfigurator = new LPortServerConfigurator(ApplicationHlp.MapPath("Settings.config"));
            var devicesPath = ApplicationHlp.MapPath("DeviceList.config");
            // Without a device list, the configurator is still given this path, so a later save
            // writes the file there.
            if (File.Exists(devicesPath))
            {
                lportConfigurator.Open(devicesPath);
                TraceHlp2.Write("Прочитана конфигурация (приборов: {0})", lportConfigurator.DeviceInfoList.Length);
            }
            else
            {
                lportConfigurator.SetConfigSavePath(devicesPath);
                TraceHlp2.Write("Файл конфигурации сервера не найден ({0})", devicesPath);
            }

            var connectionSettings = lportConfigurator.ServerSettings.ConnectionSettings;
            var lportDrvProvider = new LPortDriverProvider(ApplicationHlp.MapPath("LPortDrivers.config"));

            var lportSource = new LPortDataSource(lportConfigurator, lportDrvProvider);

            // The two wrappers differ only in encoder. With transliteration off, the first keeps
            // names unchanged and the second escapes the ':' separator; with it on, both
            // transliterate and escape.
            var lportSourceWrapped = new LPortDataSource2(lportSource, ':', GetNameEncoder(lportConfigurator.ServerSettings, false));

            var lportSourceWrapped2 = new LPortDataSource2(lportSource, ':', GetNameEncoder(lportConfigurator.ServerSettings, true));

            // Подключаемся к оповещениям об изменениях в реальном времени
            Dormevan.Opc.DaServerState.ServerStateAdded += lportSource.OnDaServerStateAdded;
            Dormevan.Opc.DaServerState.ServerStateRemoved += lportSource.OnDaServerStateRemoved;
            Dormevan.Opc.DaServerState.GroupAdded += lportSource.OnDaGroupAdded;
            Dormevan.Opc.DaServerState.GroupRemoved += lportSource.OnDaGroupRemoved;
            Dormevan.Opc.DaServerState.GroupStateChanged += lportSource.OnDaGroupStateChanged;
            Dormevan.Opc.DaServerState.ItemAdded += lportSource.OnDaItemAdded;
            Dormevan.Opc.DaServerState.ItemRemoved += lportSource.OnDaItemRemoved;
            Dormevan.Opc.DaServerState.ItemStateChanged += lportSource.OnDaItemStateChanged;
            Dormevan.Opc.HdaServerState.ServerStateAdded += lportSource.OnHdaServerStateAdded;
            Dormevan.Opc.HdaServerState.ServerStateRemoved += lportSource.OnHdaServerStateRemoved;
            Dormevan.Opc.HdaServerState.ItemAdvisingAdded += lportSource.OnHdaAdvisingAdded;
            Dormevan.Opc.HdaServerState.ItemAdvisingRemoved += lportSource.OnHdaAdvisingRemoved;

            Configurator = lportConfigurator;
            DataSource = lportSource;
            // Browser and DataSource2 are the same wrapper object, while DataSourceWrapper is the
            // one built with isUa set.
            Browser = lportSourceWrapped;
            DataSource2 = lportSourceWrapped;
            DataSourceWrapper = lportSourceWrapped2;
        }

        /// <summary>
        /// The AppSettings value is compared case-insensitively with "true", so "True" or "TRUE"
        /// enables transliteration. A missing key yields null, which does not match, and the choice
        /// then falls to the isUa flag.
        /// </summary>
        private static INameEncoder GetNameEncoder(LPortServerSettings lPortServerSettings, bool isUa)
        {
            var transliterate = ConfigurationManager.AppSettings["LPort.TransliterateOpcNames"];
            if (string.Compare(transliterate, "true", true) == 0)
                return TranslitWithSeparatorEscaper_NameEncoder;

            if (!isUa)
                return IdentityNameEncoder.Instance;

            return Util.NameEncoders.NameSeparatorEscaper.ColonSeparatorEscaper;
        }
    }
}
