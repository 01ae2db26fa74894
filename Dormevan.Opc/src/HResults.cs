namespace Dormevan.Opc
{
    /// <summary>
    /// HRESULT-коды COM и OPC DA (значения по спецификации OPC DA).
    /// </summary>
    public static class HResults
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);
        public const int OPC_E_DUPLICATENAME = unchecked((int)0xC004000C);
        public const int OPC_E_NOTFOUND = unchecked((int)0xC0040011);

        /// <summary>
        /// Any negative value is a failure, meaning the severity bit is set. S_FALSE (1) counts as
        /// success.
        /// </summary>
        public static bool Failed(int hr) => hr < 0;
    }
}
