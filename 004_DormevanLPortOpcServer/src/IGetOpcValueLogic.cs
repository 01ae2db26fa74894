using System;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
    internal delegate object ItemForProperty_Getter(object[] itemPath, ItemProperty property);
    internal delegate void ItemValueWriter(object[] itemPath, object value, AsyncWriteCallback callback);

    /// <summary>
    /// Values are set explicitly from 0 to 5, so reordering members does not change them.
    /// </summary>
    internal enum Priority
	{
		User = 0,
		Config = 1,
		DaRequest = 2,
		DaAdvise = 3,
		HdaRequest = 4,
		HdaAdvise = 5
	}

    internal interface IItemAdvising
    {
        DateTime StartTime { get; }
        TimeSpan UpdateInterval { get; }
        DateTime? LastReturnedValueTime { get; }
        DateTime LastStartTime { get; }

        void OnDataChange(OpcValue[] values, Exception error);
    }
}
