/*
 * Orders port devices by their Url using the default comparer for that property's type, with the
 * Not order falling back to Id. The result is a deferred LINQ query.
 */
namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    using Dormevan.Ui.Data.Enums;
    using Dormevan.LPort.OpcServer.Interface;

    /// <summary>
    /// Класс <see cref="UrlConcreteStrategySortService"/> реализует метод сортировки концентратора по URL.
    /// Принадлежит к <see cref="ISortDevicesServiceStrategy"/>
    /// </summary>
    public class UrlConcreteStrategySortService : ISortDevicesServiceStrategy
    {

        /// <inheritdoc/>
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // An undefined SortOrder value throws ArgumentOutOfRangeException at once, since the
            // switch runs when the method is called.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc => portDevices.OrderBy(device => device.Url),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.Url),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
