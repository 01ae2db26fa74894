using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Services.Interfaces;

namespace Dormevan.Ui.Services;

/// <summary>
/// Лицензии сервера; проверка лицензий выполняется самим сервером.
/// </summary>
public class LicensesService : ILicensesService
{
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;
    private readonly ILogger _logger;

    public LicensesService(ILPortOpcServerConfigurator opcServerConfigurator, ILogger logger)
    {
        _opcServerConfigurator = opcServerConfigurator;
        _logger = logger;
    }

    /// <summary>
    /// Null when the server fails to answer; the page then shows an error.
    /// </summary>
    public IEnumerable<LPortLicenseInfo> GetLicenses()
    {
        // Any exception is caught here, so this method never throws.
        try
        {
            return _opcServerConfigurator.GetLicenseInfos();
        }
        catch (Exception e)
        {
            _logger.Error("Ошибка при получении лицензий {Ex}", e);
            return null;
        }
    }

    /// <summary>
    /// This property is read through on every access with no handler, so a configurator failure
    /// here reaches the caller, unlike GetLicenses.
    /// </summary>
    public bool IsLicenseValid => _opcServerConfigurator.IsLicenseValid;
}
