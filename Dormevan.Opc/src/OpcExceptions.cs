/*
 * Factory methods that build, but do not throw, COMException objects for OPC error cases. Each
 * puts the error name and the offending item id, handle or name into the message and sets the
 * matching code from HResults as the exception's HResult.
 */
using System;
using System.Runtime.InteropServices;

namespace Dormevan.Opc
{
    /// <summary>
    /// Ошибки spec 1.0 способом 1 и spec 2.0
    /// </summary>
    public static class OpcExceptions
    {
        public static Exception UnknownItemIdException(string itemId) => new COMException($"OPC_E_UNKNOWNITEMID (неизвестный itemId): '{itemId}'", HResults.OPC_E_UNKNOWNITEMID);
        public static Exception InvalidHandleException(int handle) => new COMException("OPC_E_INVALIDHANDLE (неправильный handle): " + handle, HResults.OPC_E_INVALIDHANDLE);
        public static Exception DuplicateGroupName(string name) => new COMException($"OPC_E_DUPLICATENAME (группа с таким именем уже есть): '{name}'", HResults.OPC_E_DUPLICATENAME);
        public static Exception NodeNotFound(string name) => new COMException($"OPC_E_NOTFOUND (не найден элемент): '{name}'", HResults.OPC_E_NOTFOUND);
        /// <summary>
        /// An invalid item is reported with the generic E_FAIL code rather than an OPC-specific
        /// one.
        /// </summary>
        public static Exception InvalidItem(string name) => new COMException($"E_FAIL (невалидный item (конфигурация изменилась)): '{name}'", HResults.E_FAIL);
    }
}
