/*
 * Delegate shapes for reading an item property and writing an item value by path, plus the timing
 * fields and data-change callback of an advised item.
 */
using System;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
    internal delegate object ItemForProperty_Getter(object[] itemPath, ItemProperty property);
    internal delegate void ItemValueWriter(object[] itemPath, object value, AsyncWriteCallback callback);

    internal interface IItemAdvising
    {
        DateTime StartTime { get; }
        TimeSpan UpdateInterval { get; }
        DateTime? LastReturnedValueTime { get; }
        DateTime LastStartTime { get; }

        void OnDataChange(OpcValue[] values, Exception error);
    }
}
