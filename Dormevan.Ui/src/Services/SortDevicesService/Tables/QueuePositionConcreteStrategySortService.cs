/*
 * Orders port devices by their place in the communication queue, using a composite rank of a queue
 * position or status code first and Name second. The ascending and descending branches pass
 * opposite defaults to QueueRank, so unranked devices end up last either way.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.LPort.OpcServer.Interface;
namespace Dormevan.Ui.Services.SortDevicesService.Tables
{

    /// <summary>
    /// Класс <see cref="QueuePositionConcreteStrategySortService"/> реализует метод сортировки концентратора по позиции в очереди .
    /// Принадлежит к <see cref="ISortDevicesServiceStrategy"/>
    /// </summary>
    public class QueuePositionConcreteStrategySortService : ISortDevicesServiceStrategy
    {
        /// <summary>
        /// Ok devices rank by QueuePosition, Unknown by -1 and Disabled by -2; any other status, or
        /// a null position, gets dflt. The Tuple compares the int first and uses Name only on ties.
        /// </summary>
        private static Tuple<int, string> QueueRank(ILPortDevice context, int dflt) =>
                                                                                new Tuple<int, string>((context.Status == CommunicationStatus.Ok       ? context.QueuePosition :
                                                                                    context.Status == CommunicationStatus.Unknown  ?       -1 :
                                                                                    context.Status == CommunicationStatus.Disabled ?       -2 :
                                                                                                                                          dflt) ?? dflt, 
                                                                                                           context.Name);

        /// <inheritdoc/>
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // With int.MaxValue, ascending gives Disabled, then Unknown, then Ok devices by
            // position, then the rest. With int.MinValue, descending gives Ok devices from the
            // highest position, then Unknown, then Disabled, then the rest.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc => portDevices.OrderBy(device => QueueRank(device, int.MaxValue)),
                SortOrder.Desc => portDevices.OrderByDescending(device => QueueRank(device, int.MinValue)),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
