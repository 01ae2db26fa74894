/*
 * Reads application settings by binding the named configuration section onto an
 * ApplicationSettings object.
 */
using Microsoft.Extensions.Configuration;

namespace Dormevan.Ui.Data.Configuration;

public class SettingsManager
{
    private readonly IConfiguration _configuration;

    public SettingsManager(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public ApplicationSettings GetApplicationSettings()
    {
        var applicationSettingsSection = _configuration.GetSection(ConfigurationConstants.ApplicationSettingsSection);
        // Get returns null when the section is missing or empty, so callers must handle a null
        // result.
        return applicationSettingsSection.Get<ApplicationSettings>();
    }
}
