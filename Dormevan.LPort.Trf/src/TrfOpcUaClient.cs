using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using TorteBex.Library;

namespace Dormevan.LPort.Trf;

/// <summary>
/// Связь с прибором через другой OPC UA сервер (opc.tcp://host:port): на каждый запрос - подключение, действие UAClient2, отключение.
/// </summary>
public class TrfOpcUaClient : ILPort, ILPortDirect
{
    private readonly string url;

    public Action<int> OnBytesSent { get; set; }
    public Action<int> OnBytesReceived { get; set; }

    public TrfOpcUaClient(string host, int port)
    {
        // Built once. Every request opens and closes its own connection to this address.
        url = $"opc.tcp://{host}:{port}";
    }

    public string GetResponseXml(string requestXml)
    {
        return XmlSerialization2.SaveToText(GetResponse(XmlSerialization2.LoadFromText<Request>(requestXml)));
    }

    public Response GetResponse(Request request)
    {
        // When several parts of the request are set, ConfigRequest wins, then DaRequest, then
        // HdaItemRequests.
        UAClient2.ClientAction action =
            request.ConfigRequest != null ? UAClient2.Browse
            : request.DaRequest != null ? UAClient2.DaRequest
            : request.HdaItemRequests != null ? UAClient2.HdaRequest
            : throw new NotSupportedException("Не поддерживается запрос к OPC UA серверу: " + XmlSerialization2.SaveToText(request));
        // Blocks the calling thread until the connection finishes. A null result counts as a
        // failed connection.
        return UAClient2.ConnectAsync(url, request, action, OnBytesSent, OnBytesReceived).GetAwaiter().GetResult()
            ?? throw new Exception("Не удалось подключиться к " + url);
    }
}
