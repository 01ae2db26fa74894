/*
 * Starts the server process. `StartServer` first prepares the working directory: when an
 * application image directory exists, it copies configuration and data there and links or copies
 * `wwwroot`. It then enables logging, loads the passport or builds a default one, and calls
 * `OnStart`. `OnStart` creates the data source through `Factory.Current`, starts OPC UA, then the
 * optional state saver and the watchdog. Startup errors are traced, wrapped and rethrown by
 * `OnStart`, then traced again and swallowed by `StartServer`. `OnStop` relies on the static
 * `lifetimeLogger` set by `OnStart`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorteBex.Library;
using System.IO;
using System.Configuration;
using Dormevan.Opc;
using Dormevan.Opc.Ua;
using SoftTech.Diagnostics;
using Dormevan.Opc.Diagnostics;
using Dormevan.LPort.OpcServer.Interface;
using Opc.Ua.Security.Certificates;
using System.Xml.Linq;

namespace Dormevan.LPort.OpcServer
{
public class OpcServerStarter
{
    /// <summary>
    /// Always returns the configurator of the shared `Factory.Current`.
    /// </summary>
    public static ILPortOpcServerConfigurator GetConfigurator()
    {
        return Factory.Current.Configurator;
    }

    /// <summary>
    /// Builds an RSA 2048-bit SHA-256 certificate valid from one year before today to 25 years
    /// after. It prints the certificate and its private-key flag, then the base64 of its Pfx
    /// export, line-broken between certificate markers.
    /// </summary>
    static void GenCert()
    {
        //для генерации тестового сертификата
        using (var cert = CertificateBuilder.Create("CN=Test Cert Subject, C=US, S=Arizona, O=OPC Foundation")
            .SetNotBefore(DateTime.Today.AddYears(-1))
            .SetNotAfter(DateTime.Today.AddYears(25))
            .AddExtension(new X509SubjectAltNameExtension("URI:URN:localhost", new string[] { "localhost", "10.1.0.49" }))
            .SetHashAlgorithm(System.Security.Cryptography.HashAlgorithmName.SHA256)
            .SetRSAKeySize(2048)
            .CreateForRSA())
        {
            Console.WriteLine(cert);
            Console.WriteLine(cert.HasPrivateKey);
            var pemData = new StringBuilder();
            pemData.AppendLine("-----BEGIN CERTIFICATE-----");
            pemData.AppendLine(Convert.ToBase64String(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), Base64FormattingOptions.InsertLineBreaks));
            pemData.AppendLine("-----END CERTIFICATE-----");
            Console.WriteLine(pemData.ToString());
        }
    }

    static void CopyFiles(string srcDir, string mask, string destDir)
    {
        // Only top-level files matching the mask are taken. Each pair (destination with the same
        // file name first, source second) goes to `ConfigHlp.CopyFromExampleIfNotExists`.
        foreach (var f in Directory.GetFiles(srcDir, mask))
        {
            ConfigHlp.CopyFromExampleIfNotExists(Path.Combine(destDir, Path.GetFileName(f)), f);
        }
    }

    static void CopySubdir(string srcDir, string subdir, string mask, string destDir)
    {
        var dir = Path.Combine(destDir, subdir);
        // Creating a directory that already exists does nothing, so repeated starts are fine.
        Directory.CreateDirectory(dir);
        CopyFiles(Path.Combine(srcDir, subdir), mask, dir);
    }

    /// <summary>
    /// Recursively copies the tree and overwrites existing files; files present only in the target
    /// are kept.
    /// </summary>
    public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
    {
        Directory.CreateDirectory(target.FullName);

        // Copy each file into the new directory.
        foreach (FileInfo fi in source.GetFiles())
        {
            fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
        }

        // Copy each subdirectory using recursion.
        foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
        {
            DirectoryInfo nextTargetSubDir =
                target.CreateSubdirectory(diSourceSubDir.Name);
            CopyAll(diSourceSubDir, nextTargetSubDir);
        }
    }

    public static void StartServer()
    {
        // Set first, so relative paths used later resolve against the application directory.
        Directory.SetCurrentDirectory(ApplicationHlp.MapPath("", false));

        var imgDir = ApplicationHlp.AppImageDir();
        // The copying and linking below run only when an image directory is reported.
        if (imgDir != null)
        {
            //Копируем каталоги usersData и Licenses из ApplicationHlp.RealDir() в ApplicationHlp.AppImageDir(), чтобы каждый раз не переставлять доп. каталоги обновлением системы...
            CopyFiles(ApplicationHlp.RealDir(), "*.json", imgDir);
            CopyFiles(ApplicationHlp.RealDir(), "*Example*.config", imgDir);
            CopyFiles(ApplicationHlp.RealDir(), "*.xml", imgDir);

            CopySubdir(ApplicationHlp.RealDir(), "usersData", "*", imgDir);
            CopySubdir(ApplicationHlp.RealDir(), "Licenses", "*", imgDir);
            try
            {
                // Any failure is ignored. If no link exists afterwards, the check below finds no
                // link target and copies the tree instead.
                System.IO.File.CreateSymbolicLink(Path.Combine(imgDir, "wwwroot"), Path.Combine(ApplicationHlp.RealDir(), "wwwroot"));
            }
            catch (Exception)
            {
                //already created
            }
            try
            {
                // Copies only where no link could be made: through a link each file would be
                // copied onto itself. Any failure here aborts startup before logging is enabled.
                if (new DirectoryInfo(Path.Combine(imgDir, "wwwroot")).LinkTarget == null)
                    CopyAll(new DirectoryInfo(Path.Combine(ApplicationHlp.RealDir(), "wwwroot")), new DirectoryInfo(Path.Combine(imgDir, "wwwroot")));
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Registers the code-page encodings so legacy code pages can be obtained through
        // `Encoding.GetEncoding` on .NET Core.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        try
        {
            // Everything from here on is inside a catch that only traces. `StartServer` therefore
            // returns normally even when startup fails.
            Logger.EnableLogging();
            TraceHlp2.MakeConsoleTraceListener();
            TraceHlp2.Write("Сервер запускается...");
            // The passport file is created from its example before `GetPassport` checks whether it
            // exists.
            ConfigHlp.CopyFromExampleIfNotExists(ApplicationHlp.MapPath("Passport.config", false), ApplicationHlp.MapPath("Passport[Example].config", false));
            OpcPassport passport = GetPassport();
            if (passport != null)
            {
                TraceHlp2.Write("Прочитан паспорт");
            }
            else
            {
                TraceHlp2.Write("Сервер запущен без паспорта");
                // The fallback passport sets only the application name.
                passport = new OpcPassport() { AppName = "Zalnovo.OpcServer" };
            }
            OnStart(passport);
            Console.WriteLine("Server started. Press Ctrl-C to exit...");
            ConsoleUtils.CtrlCHandler();
        }
        catch (Exception err)
        {
            TraceHlp2.WriteException(err);
        }
    }

    static void OnStart(OpcPassport passport)
    {
        try
        {
            // Assigned before anything else can fail, so `OnStop` finds the logger once this line
            // has run.
            lifetimeLogger = CreateLifetimeLogger();
            lifetimeLogger.OnStart();
            // Forces the factory's data source to be built, and traces its root branch count,
            // before OPC UA starts on top of it.
            var factory = EnsureDataSourceCreated();

            // Null when OPC UA failed to start (e.g. no UaServer.ua.config and no template); the
            // failure is traced inside, and the final message says the server runs without it.
            var uaServer = UaServerStarter.StartSimple(factory.DataSourceWrapper, null, factory.DataSourceWrapper, passport, factory.Configurator.ServerSettings.ConnectionSettings.Port);
            // The setting is compared ordinally and case-sensitively, and a missing key counts as
            // `"true"`. Any other value, for example `"True"`, disables the state saver.
            if (string.CompareOrdinal(ConfigurationManager.AppSettings["LPort.StateSaver.IsEnabled"] ?? "true", "true") == 0)
                StartStateSaver(factory);

            WatchDog watchDog = new WatchDog();
            // With the same rule, the memory check runs every 5 s and a collection every minute.
            if (string.CompareOrdinal(ConfigurationManager.AppSettings["LPort.WatchDog.MemoryChecker.IsEnabled"] ?? "true", "true") == 0)
            {
                watchDog.AddChecker(new Executter(WatchDog.CheckMemory), TimeSpan.FromSeconds(5));
                watchDog.AddChecker(new Executter(WatchDog.GcCollect), TimeSpan.FromMinutes(1));
            }

            // The alive mark is registered every 2 s whatever the settings say.
            watchDog.AddChecker(new Executter(lifetimeLogger.OnAlive), TimeSpan.FromSeconds(2));
            watchDog.Start();

            TraceHlp2.Write("Запущен WatchDog");

            TraceHlp2.Write(uaServer != null ? "Сервер запущен" : "Сервер запущен без OPC UA");
        }
        catch (Exception firstErr)
        {
            // The original error is kept as the inner exception and also goes up to `StartServer`,
            // which traces it again.
            Exception err = new Exception("Ошибка запуска сервера", firstErr);
            TraceHlp2.WriteException(err);
            throw err;
        }
    }

    public static void OnStop()
    {
        // Requires `OnStart` to have run; otherwise `lifetimeLogger` is null and this line throws.
        lifetimeLogger.OnStop();

        TraceHlp2.Write("Сервер остановлен");
    }

    static Dormevan.Opc.Diagnostics.LifetimeLogger CreateLifetimeLogger()
    {
        return new Dormevan.Opc.Diagnostics.LifetimeLogger(ApplicationHlp.MapPath("Lifetime.log", false), ApplicationHlp.MapPath("Lifetime.alive", false));
    }

    static Dormevan.Opc.Diagnostics.LifetimeLogger lifetimeLogger;

    static Factory EnsureDataSourceCreated()
    {
        var factory = Factory.Current;
        IOpcDataSource datasource = factory.DataSource;
        TraceHlp2.Write("В OPC-дереве {0} корневых ветвей", datasource.GetElementChilds(Array<object>.Empty).Count);
        return factory;
    }

    static OpcPassport GetPassport()
    {
        string fName = ApplicationHlp.MapPath("Passport.config", false);
        // A missing file gives null, and `StartServer` then substitutes a default passport.
        if (!File.Exists(fName))
        {
            TraceHlp2.Write("Не найден паспорт OPC-сервера по пути {0}. Без паспорта OPC DCOM работать не будет.", fName);
            return null;
        }
        return OpcPassport.Load(fName);
    }

    static void StartStateSaver(Factory factory)
    {
        var stateFile = ApplicationHlp.MapPath(Path.Combine("State", "current.lport_state.zip"), false);
        StateSaver saver = new StateSaver(stateFile, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(47), 150);
        saver.RegularBackupInterval = TimeSpan.FromHours(1);
        saver.CompressToZip = true;

        // Each item is a delegate, evaluated at save time, so every save captures the state
        // current at that moment.
        saver.RegisterItem("ProcessInfo", () => ProcessInfo.GetProcessInfo(System.Diagnostics.Process.GetCurrentProcess()));
        saver.RegisterItem("Settings", () => factory.Configurator.ServerSettings);
        saver.RegisterItem("DiagnosticCounters", () => factory.DataSource.DiagnosticsCollector.DiagnosticCounters);
        // The `Modems` item always saves a fixed `ModemCounts` element with `AllCount` 0.
        saver.RegisterItem("Modems", () => new XElement("ModemCounts", new XElement("AllCount", 0))); //сделано намеренно для оптимизации: раньше_ фабрика создавалась при первом же вызове свойства
        saver.RegisterItem("DeviceStateList", () => factory.Configurator.GetDeviceListTable());
        saver.RegisterItem("OpcState", () => Dormevan.Opc.Diagnostics.ServerStateCollector.CollectAllState());
        // The runner is started with 5-second minimum and 5-minute maximum save intervals. No
        // reference to it is kept here.
        var runner = new StateSaverRunner(saver)
        {
            MinSaveInterval = TimeSpan.FromSeconds(5),
            MaxSaveInterval = TimeSpan.FromMinutes(5)
        };
        runner.Start();
    }
}
}
