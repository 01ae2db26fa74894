/*
 * Reads and writes the OPC server configuration for the settings screens. Each getter fetches the
 * full settings from the configurator and maps one part of them into a view model. Each saver
 * fetches the current settings again, builds a changed copy and passes both the old and the new
 * settings to SetSettings. Getters catch any exception, log a warning and fall back to an empty
 * view model. Savers log the failure and rethrow it as InvalidOperationException so the caller can
 * report it.
 */
using Serilog;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Services;

public class SettingsService : ISettingsService
{
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;
    private readonly ILogger _logger;

    public SettingsService(ILPortOpcServerConfigurator opcServerConfigurator, ILogger logger)
    {
        _opcServerConfigurator = opcServerConfigurator;
        _logger = logger;
    }

    public CommonSettingsViewModel GetCommonSettings()
    {
        try
        {
            var settings = _opcServerConfigurator.GetSettings();
            return settings.ConvertInfrastructureSettingsToCommon();
        }
        
        catch (Exception e)
        {
            // Any exception ends here, including a failure inside the mapping, and the caller then
            // gets a default CommonSettingsViewModel instead of an error.
            _logger.Warning(e, "Произошла ошибка при изменении общих настроек");
        }

        return new CommonSettingsViewModel();
    }

    public void SaveCommonSettings(CommonSettingsViewModel commonSettings)
    {
        try
        {
            // The current settings are read fresh on every save, so the configurator receives both
            // the before and the after state; they are also passed into the conversion.
            var initialSettings = _opcServerConfigurator.GetSettings();
            var changedSettings = commonSettings.ConvertCommonSettingsToInfrastructure(initialSettings);

            _opcServerConfigurator.SetSettings(initialSettings, changedSettings);
            
            _logger.Information("Изменены общие настройки сервера");
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Произошла ошибка при сохранении общих настроек");
            // Only the message is carried over to the new exception, not the original exception
            // object.
            throw new InvalidOperationException(e.Message);
        }
    }
    
    public MainSettingsViewModel GetMainSettings()
    {
        try
        {
            var settings = _opcServerConfigurator.GetSettings();
            return settings.MainServerSettings.ConvertInfrastructureMainSettingsToInterface();
        }
        
        catch (Exception e)
        {
            _logger.Warning(e, "Произошла ошибка при чтении основных настроек");
        }

        return new MainSettingsViewModel();
    }

    public void SaveMainSettings(MainSettingsViewModel mainSettings)
    {
        try
        {
            var initialSettings = _opcServerConfigurator.GetSettings();
            var changedMainSettings = mainSettings.ConvertInterfaceMainSettingsToInfrastructure();

            // Only the main-server part comes from the view model; everything else is taken from
            // the settings just read.
            var changedSettings = ChangeMainSettings(changedMainSettings, initialSettings);
            
            _opcServerConfigurator.SetSettings(initialSettings, changedSettings);
            
            _logger.Information("Изменены главные настройки сервера");
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Произошла ошибка при сохранении главных настроек");
            throw new InvalidOperationException(e.Message);
        }
    }

    private LPortServerSettings ChangeMainSettings
        (LPortMainServerSettings mainServerSettings,
        LPortServerSettings lPortServerSettings)
    {
        // Builds a new settings object instead of changing the one just read, because that one is
        // still passed to SetSettings as the initial state.
        return new LPortServerSettings
        {
            ConnectionSettings = lPortServerSettings.ConnectionSettings,
            CommonServerSettings = lPortServerSettings.CommonServerSettings,
            IsMainServer = lPortServerSettings.IsMainServer,
            MainServerSettings = mainServerSettings
        };
    }
}
