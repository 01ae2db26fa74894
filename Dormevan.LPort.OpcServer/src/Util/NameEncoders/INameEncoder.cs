namespace Dormevan.LPort.OpcServer.Util.NameEncoders
{
    /// <summary>
    /// Кодирует имена узлов для OPC-клиентов и декодирует их обратно.
    /// </summary>
    public interface INameEncoder
    {
        string EncodeName(string name);
        /// <summary>
        /// DecodeName must undo EncodeName and return the original name.
        /// </summary>
        string DecodeName(string encodedName);
    }
}
