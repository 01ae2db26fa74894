namespace Dormevan.LPort.OpcServer.Util
{
    /// <summary>
    /// Метка запроса, поставленного в GroupingQueue; по ней запрос снимается из очереди.
    /// </summary>
    public interface IRequestToken
    {
    }
}
