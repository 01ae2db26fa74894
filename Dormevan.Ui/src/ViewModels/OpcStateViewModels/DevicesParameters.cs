namespace Dormevan.Ui.ViewModels.OpcStateViewModels;

/// <summary>
/// Фильтр и страница таблицы устройств; 25 строк — начальное значение TableRowsCountSelector.
/// </summary>
public class DevicesParameters
{
    public string Filter { get; set; } = string.Empty;
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}

/// <summary>
/// Сведения о странице таблицы устройств.
/// </summary>
public class DevicesMetaData
{
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    /// <summary>
    /// CurrentPage is 1-based, matching the PageNumber default of 1.
    /// </summary>
    public bool HasPreviousPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// Rounds up, e.g. 51 devices at 25 per page give 3 pages; 0 devices give 0 pages.
    /// </summary>
    public static int CalcTotalPages(int count, int pageSize) => (int)Math.Ceiling(count / (double)pageSize);
}

/// <summary>
/// Фильтры окна конфигурации прибора.
/// </summary>
public class ConfigurationParameters
{
    public string FilterText { get; set; } = string.Empty;
    public bool IsPropertiesHidden { get; set; }
    public bool IsServiceInformationShowed { get; set; }
}

/// <summary>
/// Качество связи: доля успешных сеансов от общего числа.
/// </summary>
public struct CommunicationQuality
{
    public float SuccessfulCallsPercent { get; set; }
    public int SuccessfulCallsCount { get; set; }
    public int TotalCallsCount { get; set; }

    public static CommunicationQuality CalcCommunicationQuality(Dormevan.LPort.OpcServer.Interface.ILPortDevice device)
    {
        // Failed calls are subtracted from the total, e.g. 20 calls with 3 failed give 17
        // successful and 85.0 percent; no calls give 0 rather than dividing by zero.
        var successful = device.TotalCallsCount - device.FailedCallsCount;
        return new CommunicationQuality
        {
            SuccessfulCallsCount = successful,
            TotalCallsCount = device.TotalCallsCount,
            SuccessfulCallsPercent = device.TotalCallsCount == 0 ? 0 : (float)Math.Round(successful * 100.0 / device.TotalCallsCount, 1)
        };
    }
}
