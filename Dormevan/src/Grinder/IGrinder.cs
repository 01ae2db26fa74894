/*
 * Contract of a grinder service. It returns ObjectInfo for an object and a set of parameter keys,
 * and it takes DataUnit batches tagged with an object marker, along with data-access and
 * asynchronous history batches. Overloads add a server name.
 */
using System;
using System.Collections.Generic;
using Dormevan.OpcClient.Core;

namespace Dormevan.Grinder
{
    public interface IGrinder
    {
        ObjectInfo GetObjectInfo(int objId, IEnumerable<ParamAggr> parAggrs);
        ObjectInfo GetObjectInfo(int objId, string serverName, IEnumerable<ParamAggr> parAggrs);
        void ProcessData(Guid marker, int objId, DataUnit[] data);
        void ProcessData(Guid marker, int objId, string serverName, DataUnit[] data);
        void ProcessDaData(int objId, Guid commandId, DataUnit[] data, bool isSos);
        void ProcessAsyncHdaData(int objId, DataUnit[] data);
        bool IsObjectMarkerValid(Guid marker, int objId);
        bool IsObjectMarkerValid(Guid marker, int objId, string serverName);
        object UpToDateMarker { get; }
        void Ping();
    }
}
