/*
 * Maps LPort server settings to the settings view models and back. Common settings and main-server
 * settings each have a pair of converters, and time sources are converted by enum member name. The
 * view-to-server direction builds new objects rather than editing the ones passed in.
 */
using System;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Extensions.MapExtensions;

using TimeSource = ViewModels.SettingsViewModel.TimeSource;

public static class CommonSettingsExtensions
{
    public static CommonSettingsViewModel ConvertInfrastructureSettingsToCommon(
        this LPortServerSettings lPortServerSettings)
    {
        // The server names map to view names in pairs: Da to instant, Hda to archive, and
        // HdaReReadOnFailCount to FailedArchiveReReadCountInterval.
        var commonSettingsViewModel = new CommonSettingsViewModel()
        {
            MinInstantDataReadInterval = lPortServerSettings.CommonServerSettings.MinDaAdviseReadInterval,
            MinArchiveDataReadInterval = lPortServerSettings.CommonServerSettings.MinHdaAdviseReadInterval,
            FailedArchiveReReadInterval = lPortServerSettings.CommonServerSettings.HdaReReadOnFailInterval,
            FailedArchiveReReadCountInterval = lPortServerSettings.CommonServerSettings.HdaReReadOnFailCount,
            IsMainServer = lPortServerSettings.IsMainServer
        };

        return commonSettingsViewModel;
    }
    
    
    /// <summary>
    /// The result is a new settings object. Only the common values and IsMainServer come from the
    /// view model. ConnectionSettings and MainServerSettings are carried over by reference from the
    /// lPortServerSettings argument.
    /// </summary>
    public static LPortServerSettings ConvertCommonSettingsToInfrastructure(
        this CommonSettingsViewModel commonSettings,
        LPortServerSettings lPortServerSettings)
    {
        var lPortSettings = new LPortServerSettings()
        {
            ConnectionSettings = lPortServerSettings.ConnectionSettings,
            CommonServerSettings = new LPortCommonServerSettings()
            {
                MinDaAdviseReadInterval = commonSettings.MinInstantDataReadInterval,
                MinHdaAdviseReadInterval = commonSettings.MinArchiveDataReadInterval,
                HdaReReadOnFailCount = commonSettings.FailedArchiveReReadCountInterval,
                HdaReReadOnFailInterval = commonSettings.FailedArchiveReReadInterval
            },
            IsMainServer = commonSettings.IsMainServer,
            MainServerSettings = lPortServerSettings.MainServerSettings
        };

        return lPortSettings;
    }

    /// <summary>
    /// The conversion goes through the member name, so both enums need matching names; a name
    /// missing from the target makes Enum.Parse throw ArgumentException. An unnamed value such as 7
    /// formats as "7", which Enum.Parse reads as a number.
    /// </summary>
    public static TimeSource ConvertInfrastructureTimeSourceToInterfaceTimeSource(
        this Dormevan.LPort.OpcServer.Interface.TimeSource infrTimeSource)
    {
        return Enum.Parse<TimeSource>(infrTimeSource.ToString());
    }

    public static Dormevan.LPort.OpcServer.Interface.TimeSource ConvertInterfaceTimeSourceToInfrastructure(
        this TimeSource timeSource)
    {
        return (Dormevan.LPort.OpcServer.Interface.TimeSource)Enum.Parse(typeof(TimeSource), timeSource.ToString());
    }

    /// <summary>
    /// Copies NtpHost and NtpPort directly and converts only TimeSource, through the helper above.
    /// </summary>
    public static LPortMainServerSettings ConvertInterfaceMainSettingsToInfrastructure(
        this MainSettingsViewModel mainSettings)
    {
        var lPortMainServerSettings = new LPortMainServerSettings()
        {
            NtpHost = mainSettings.NtpHost, NtpPort = mainSettings.NtpPort,
            TimeSource = mainSettings.TimeSource.ConvertInterfaceTimeSourceToInfrastructure()
        };
        
        return lPortMainServerSettings;
    }

    /// <summary>
    /// This is the reverse of the mapping above, and TimeSource goes through the name-based
    /// conversion.
    /// </summary>
    public static MainSettingsViewModel ConvertInfrastructureMainSettingsToInterface(
        this LPortMainServerSettings lPortMainServerSettings)
    {
        var lPortMainServerSettingsViewModel = new MainSettingsViewModel()
        {
            NtpHost = lPortMainServerSettings.NtpHost, NtpPort = lPortMainServerSettings.NtpPort,
            TimeSource = lPortMainServerSettings.TimeSource.ConvertInfrastructureTimeSourceToInterfaceTimeSource()
        };
        
        return lPortMainServerSettingsViewModel;
    }
}
