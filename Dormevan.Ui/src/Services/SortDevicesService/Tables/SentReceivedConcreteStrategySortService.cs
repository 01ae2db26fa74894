/*
 * Orders port devices by bytes sent and breaks ties by bytes received, with both keys following
 * the same direction. The Not order falls back to Id.
 */
namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    using Dormevan.Ui.Data.Enums;
    using Dormevan.LPort.OpcServer.Interface;

    /// <summary>
    /// Класс <see cref="SentReceivedConcreteStrategySortService"/> реализует метод сортировки концентратора по принятым и отправленным байтам.
    /// Принадлежит к <see cref="ISortDevicesServiceStrategy"/>
    /// </summary>
    public class SentReceivedConcreteStrategySortService : ISortDevicesServiceStrategy
    {

        /// <inheritdoc/>
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // For example, sent/received pairs (10,5), (10,3) and (2,9) sort ascending as (2,9),
            // (10,3), (10,5), and descending as (10,5), (10,3), (2,9).
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc => portDevices.OrderBy(device => device.SentBytes).ThenBy(device => device.ReceivedBytes),

                SortOrder.Desc => portDevices.OrderByDescending(device => device.SentBytes).ThenByDescending(device => device.ReceivedBytes),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
