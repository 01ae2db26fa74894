/*
 * Orders port devices for a table column by their last error, keeping devices that have had no
 * calls at the end in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class LastErrorConcreteStrategySortService: ISortDevicesServiceStrategy
    {

        /// <summary>
        /// Ranks a device with calls as (0, "OK") when it has no error or (1, error text) when it
        /// has one, and otherwise as (dflt, Name); tuples compare rank first, then text.
        /// </summary>
        static Tuple<int, string> ErrorRank(ILPortDevice context, int dflt)
        {
            string lastErr = context.LastError;

            if (context.TotalCallsCount > 0)
                
                return string.IsNullOrEmpty(lastErr) ? new Tuple<int,string>(0, "OK") : new Tuple<int,string>(1,lastErr);
            else
            {
                return new Tuple<int, string>(dflt, context.Name);
            }

        }
        
        
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            
            
            // Asc uses int.MaxValue and Desc uses int.MinValue: with an error-free C, a failing B
            // and an unpolled A, Asc gives C, B, A and Desc gives B, C, A.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc=> portDevices.OrderBy(device => ErrorRank(device,int.MaxValue)),
                SortOrder.Desc => portDevices.OrderByDescending(device => ErrorRank(device,int.MinValue)),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
