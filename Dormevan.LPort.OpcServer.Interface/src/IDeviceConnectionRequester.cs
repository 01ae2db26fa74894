/*
 * The string returned by AddConnectionRequest identifies the request in the later calls that wait
 * for its stream and close it.
 */
using System;
using System.IO;

namespace Dormevan.LPort.OpcServer.Interface
{
    public interface IDeviceConnectionRequester
    {
        string AddConnectionRequest(Guid deviceId);
        Stream GetConnectionStream(string requestId, TimeSpan timeout);
        void CloseConnection(string requestId);
    }
}
