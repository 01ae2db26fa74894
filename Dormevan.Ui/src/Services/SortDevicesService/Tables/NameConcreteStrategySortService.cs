/*
 * Orders a sequence of port devices by their Name in the requested direction and returns a
 * deferred LINQ query that sorts only when enumerated.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.LPort.OpcServer.Interface;
namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    /// <summary>
    /// Класс <see cref="NameConcreteStrategySortService"/> реализует метод сортировки концентратора по наименованию.
    /// Принадлежит к <see cref="ISortDevicesServiceStrategy"/>
    /// </summary>
    public class NameConcreteStrategySortService : ISortDevicesServiceStrategy
    {

        /// <inheritdoc/>
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // Not falls back to Id, so an unsorted table still has a fixed order. An undefined
            // SortOrder value throws here, when the method is called, and not later during
            // enumeration.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc => portDevices.OrderBy(device => device.Name),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.Name),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
