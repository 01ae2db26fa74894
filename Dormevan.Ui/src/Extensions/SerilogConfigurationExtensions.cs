/*
 * Sets up Serilog on the host. The app logs Information and above, and Microsoft and System
 * sources log Warning and above. Output goes both to daily rolling UTF-8 files in the given folder
 * and to the console, and CreateLogFolder makes sure that folder exists.
 */
using Serilog;
using System.Text;

namespace Dormevan.Ui.Extensions
{
    public static class SerilogConfigurationExtensions
    {
        /// <summary>
        /// Добавляет настройки Serilog к хосту.
        /// </summary>
        /// <param name="host">Метод расширения Host.</param>
        /// <param name="path">Путь к папке с логами.</param>
        public static IHostBuilder ConfigureSerilog(this IHostBuilder host, string path)
        {
            host.UseSerilog((ctx, lc) =>
            {
                lc
                    .MinimumLevel.Information()
                    .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                    .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
                    .WriteTo.File(Path.Combine(path, "interface-logs-.log"), rollingInterval: RollingInterval.Day, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024, // 1Gb.
                        shared: true,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 31, // 31 day
                        encoding: Encoding.UTF8)
                    .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            });

            return host;
        }

        /// <summary>
        /// Создает папку для записей логов.
        /// </summary>
        public static void CreateLogFolder(string filePath)
        {
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
        }

    }
}
