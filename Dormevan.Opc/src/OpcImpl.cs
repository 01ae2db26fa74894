using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IEnumConnections = System.Runtime.InteropServices.ComTypes.IEnumConnections;

namespace Dormevan.Opc;

/// <summary>
/// Callback shapes for IOpcDataSource2: one value for AsyncRead, an array for AsyncReadHistory,
/// error only for AsyncWrite.
/// </summary>
public delegate void AsyncReadCallback(OpcValue value, Exception error);
public delegate void AsyncReadHistoryCallback(OpcValue[] values, Exception error);
public delegate void AsyncWriteCallback(Exception error);
/// <summary>
/// This is internal and has the same shape as AsyncReadHistoryCallback, so code outside the
/// assembly cannot name it.
/// </summary>
internal delegate void SendDataDelegate(OpcValue[] values, Exception error);

/// <summary>
/// Kept separate from IOpcDataSource2, so a data source is not required to implement it.
/// </summary>
public interface IOpcDataSource2_GetItemId
{
    /// <summary>
    /// Goes from an item object back to its string ID, the opposite direction of
    /// IOpcDataSource2.FindItem.
    /// </summary>
    string GetItemId(object item);
}

/// <summary>
/// Nodes and items are opaque objects that are passed back to the same browser.
/// </summary>
public interface IOpcBrowser
{
    /// <summary>
    /// Returns node objects in a non-generic collection. Each one is meant to be passed back to the
    /// other members of the same browser.
    /// </summary>
    ICollection GetNodeChildren(object node);
    string GetNodeName(object node);
    bool IsItem(object node);
    string GetNodeFullName(object node);
    /// <summary>
    /// Goes from a full name back to a node object, the opposite direction of GetNodeFullName.
    /// </summary>
    object FindNode(string fullName);
    ItemProperty[] GetItemProperties(object item);
    /// <summary>
    /// Maps one of the properties from GetItemProperties to a node object for that item.
    /// </summary>
    object GetNodeForProperty(object item, ItemProperty property);
}

/// <summary>
/// Separate from IOpcBrowser, so a browser is not required to implement it.
/// </summary>
public interface IOpcBrowser_FindChildNode
{
    object FindChildNode(object node, string childName);
}

public interface IOpcDataSource2
{
    object FindItem(string itemId);
    bool CanAdvise { get; }
    void Advise(object item, IOpcDaServerItem serverItem);
    /// <summary>
    /// Unadvise takes only the item object and not serverItem, so the item alone has to identify
    /// what to drop.
    /// </summary>
    void Unadvise(object item);
    void AsyncRead(object item, AsyncReadCallback callback);
    void AsyncWrite(object item, object value, AsyncWriteCallback callback);
    void AsyncReadHistory(object item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback);
}

/// <summary>
/// Nullable, so a missing rate is distinct from TimeSpan.Zero.
/// </summary>
public interface IOpcDaServerItem
{
    TimeSpan? UpdateRate { get; }
    void OnData(OpcValue value);
}

    #region obsolete code
/// <summary>
/// Path-based form: each node is addressed by an object[] path rather than by an opaque node
/// object.
/// </summary>
[Obsolete("Используйте IOpcDataSource2 и IOpcBrowser")]
public interface IOpcDataSource
{
    /// <summary>
    /// Each member gets the whole path as an object[] instead of a node object.
    /// </summary>
    ICollection GetElementChilds(object[] path);
    string GetElementName(object[] path);
    bool IsItem(object[] path);
    ItemProperty[] GetItemProperties(object[] path);
    void AsyncRead(object[] path, AsyncReadCallback callback);
    void AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback);
}

public interface IOpcDataSource_FindChild
{
    /// <summary>
    /// Returns the child's path, not a node object.
    /// </summary>
    object[] FindChild(object[] path, string childName);
}
    #endregion obsolete code

public interface IDaItemImpl
{
    void OnData(DaItem item, OpcValue value);
}

/// <summary>
/// Values are OPC DA item property IDs and are sent as numbers, so they must stay as declared.
/// </summary>
public enum OpcProperty
{
    /// <summary>
    /// DATA_TYPE, EU_UNITS and DESCRIPTION alias these members, so changing a value here changes
    /// the alias too.
    /// </summary>
    CanonicalDataType = 1,
    ScanRate = 6,
    Unit = 100,
    Description = 101,
    HiEu = 102,
    LoEu = 103,
    HiInstrumentRange = 104,
    LoInstrumentRange = 105,
    ContactCloseLabel = 106,
    ContactOpenLabel = 107,
    // Имена по спецификации OPC DA (так их читают OpcProperties и 009)
    DATA_TYPE = CanonicalDataType,
    /// <summary>
    /// EU_TYPE and EU_INFO have no camel-case twin, so these are their only names.
    /// </summary>
    EU_TYPE = 7,
    EU_INFO = 8,
    EU_UNITS = Unit,
    DESCRIPTION = Description,
}

/// <summary>
/// OPC DA quality layout QQSSSSLL: the top two bits give Bad 0x00, Uncertain 0x40 or Good 0xC0, the
/// next four give the substatus and the low two the limit; e.g. GoodLow 0xC1 is Good with limit
/// bits 01.
/// </summary>
[Flags]
public enum OpcQuality : short
{
    /// <summary>
    /// Bad is 0, so HasFlag(OpcQuality.Bad) is true for every quality. To test for Bad, compare the
    /// top two bits with 0.
    /// </summary>
    Bad = 0x0,
    ConfigError = 0x4,
    NotConnected = 0x8,
    DeviceFailure = 0xC,
    SensorFailure = 0x10,
    LastKnown = 0x14,
    CommFailure = 0x18,
    OutOfService = 0x1C,
    Uncertain = 0x40,
    LastUsable = 0x44,
    SensorCal = 0x50,
    EguExceeded = 0x54,
    SubNormal = 0x58,
    /// <summary>
    /// Alias of Good; both are 0xC0 even though Ok is declared first.
    /// </summary>
    Ok = Good,
    Good = 0xC0,
    GoodLow = Good | 0x1, // 0xC1
    GoodHigh = Good | 0x2, // 0xC2
    GoodConstant = Good | 0x3, // 0xC3
    /// <summary>
    /// 0xD8 is Good 0xC0 with substatus bits 0x18, so it counts as Good when only the top two bits
    /// are compared.
    /// </summary>
    LocalOverride = 0xD8,
    // Имена, под которыми качество читают 004 и 009 (OPC DA), значения те же
    BadConfigurationError = ConfigError,
    BadOutOfService = OutOfService,
    /// <summary>
    /// Masking a quality with MASTER_QUALITY drops the limit bits. For example, GoodLow 0xC1 &amp;
    /// 0xFC gives Good 0xC0.
    /// </summary>
    MASTER_QUALITY = 0xFC,
    /// <summary>
    /// Several names share each value in this enum, so Enum.ToString on such a value may return any
    /// one of them. Compare values, not names.
    /// </summary>
    GOOD = Good,
    BAD = Bad,
    UNCERTAIN = Uncertain,
    LOCAL_OVERRIDE = LocalOverride,
    SUB_NORMAL = SubNormal,
    SENSOR_CAL = SensorCal,
    EGU_EXCEEDED = EguExceeded,
    LAST_USABLE = LastUsable,
    CONFIG_ERROR = ConfigError,
    NOT_CONNECTED = NotConnected,
    COMM_FAILURE = CommFailure,
    DEVICE_FAILURE = DeviceFailure,
    SENSOR_FAILURE = SensorFailure,
    LAST_KNOWN = LastKnown,
    OUT_OF_SERVICE = OutOfService,
    /// <summary>
    /// 0x20 has both top bits clear, so it is a Bad substatus.
    /// </summary>
    WAITING_FOR_INITIAL_DATA = 0x20,
    /// <summary>
    /// Masking with LIMIT_MASK keeps only the limit bits. For example, 0xC2 &amp; 0x3 gives
    /// LIMIT_HIGH.
    /// </summary>
    LIMIT_MASK = 0x3,
    LIMIT_LOW = 0x1,
    LIMIT_HIGH = 0x2,
    LIMIT_CONST = 0x3,
}

#region Реализация COM-объектов

#region Синхронизация COM-объектов

    #region IConnectionPointContainer

/// <summary>
/// Same members as the COM connection-point container; FindConnectionPoint looks up a point by the
/// IID of its sink interface.
/// </summary>
public interface IConnectionPointContainer
{
    void EnumConnectionPoints(out IEnumConnectionPoints ppEnum);
    /// <summary>
    /// riid is passed by reference but marked [In], so the callee only reads it.
    /// </summary>
    void FindConnectionPoint([In] ref Guid riid, out IConnectionPoint ppCP);
}
    #endregion IConnectionPointContainer

    #region IConnectionPoint

/// <summary>
/// Advise returns a cookie that Unadvise must be given back to drop that sink.
/// </summary>
public interface IConnectionPoint
{
    void GetConnectionInterface(out Guid pIID);
    void GetConnectionPointContainer(out IConnectionPointContainer ppCPC);
    /// <summary>
    /// The sink is marshalled as an interface pointer. The out cookie is the value Unadvise takes
    /// to drop it.
    /// </summary>
    void Advise([MarshalAs(UnmanagedType.Interface)] object pUnkSink, out int pdwCookie);
    void Unadvise(int dwCookie);
    /// <summary>
    /// This uses IEnumConnections from ComTypes, while IEnumConnectionPoints is declared in this
    /// file.
    /// </summary>
    void EnumConnections(out IEnumConnections ppEnum);
}
    #endregion IConnectionPoint

    #region IEnumConnectionPoints

/// <summary>
/// Next returns an HRESULT as int: S_OK when celt items were fetched, S_FALSE when fewer were
/// fetched; pceltFetched holds the count.
/// </summary>
public interface IEnumConnectionPoints
{
    // HRESULT Next([in] ULONG cConnections, [out] IConnectionPoint** rgpcn, [out] ULONG* pcFetched);
    int Next(
        int celt,
        IConnectionPoint[] rgelt,
        out int pceltFetched
    );

    /// <summary>
    /// Skip also returns an HRESULT: S_OK when celt items were skipped, and S_FALSE when the end
    /// came first.
    /// </summary>
    int Skip(int celt);

    /// <summary>
    /// Moves the enumerator back to the first connection point.
    /// </summary>
    void Reset();

    /// <summary>
    /// Gives a separate enumerator at the same position.
    /// </summary>
    void Clone(out IEnumConnectionPoints ppenum);
}
    #endregion IEnumConnectionPoints
#endregion синхронизацию COM-объектов

#region Подписка клиента на значения OPC-сервера
/// <summary>
/// Client-side sink the server calls back; every array argument is parallel and indexed by item.
/// </summary>
public interface IOPCDataCallback
{
    /// <summary>
    /// Same layout as OnReadComplete: each array holds dwCount entries, and the timestamps are UTC
    /// FILETIME values held in a long.
    /// </summary>
    void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities, long[] pftTimeStamps, int[] pErrors);

    /// <param name="dwTransid">
    /// Input.The transaction ID associated with the outstanding request for completion of an operation. 
    /// The responsibility for uniqueness rests with the caller. 
    /// The values OPC_CACHE_REFRESH, OPC_SYNCHIO, OPC_ASYNCHIO0, and OPC_ASYNCHIO1 are reserved for internal use by the OPC Data Access servers and should not be used by OPC clients to generate a unique transaction ID.
    /// </param>
    /// <param name="hrMastererror">
    /// Input. Overall success or failure of the operation. If one or more items were passed to the method, the return value in ppErrors or *pErrors 
    /// will be set to S_OK only if all item values are returned without error; otherwise, E_FAIL will be returned. 
    /// The function itself can succeed and return in hrMastererr one of the following status codes: 
    /// - S_OK The operation completed successfully for all requested items. 
    /// - S_FALSE The operation failed for one or more items. Error values are contained in *pErrors. 
    /// - OPC_DS_GONE The client has been disconnected from the group object. In this case, the group object may have been destroyed so the return of additional information about the failure may not be possible. 
    /// - OPC_E_INVALIDHANDLE A NULL hGroup was passed. 
    /// </param>
    /// <param name="pftTimeStamps">
    /// [size_is] Output. Interface-allocated array of **ftTimeStamps values. 
    /// The client must deallocate this memory when no longer needed. If an item has an error code that is not equal to S_OK or if the OPC_DATA_TIMESTAMP attribute value is not defined for the item, 
    /// this value will be set to 0. 
    /// These values are represented in UTC time which specifies the time true value change occurred in the device. 
    /// This time is based on the device’s synchronization with an external time base signal. 
    /// If any item being returned has an error, this array will still be valid but some of its values may be 0. 
    /// </param>
    /// <param name="pErrors">
    /// [size_is] Output. Interface-allocated array of *pErrors values. 
    /// The client must deallocate this memory when no longer needed. 
    /// An item that cannot be read because it is an unknown item to the server is indicated by the OPC_E_UNKNOWNITEMID error code in the corresponding location of the RHS pErrors array. 
    /// There are two conditions that indicate success (that is, that the read of this item definitely succeeded)—error codes of S_OK and S_FALSE. 
    /// 
    /// - S_OK indicates the read completed without errors and the data returned by the server can be relied upon to be in the item’s canonical data type. 
    /// - S_FALSE indicates an error occurred performing the read, but the server was still able to return some data for the item. 
    /// In this case the validity of any VARIANT information such as item quality, data value and timestamp may not be reliable. 
    /// In C++ using the ATL smart pointer class CComPtr, the FAILED and SUCCEEDED macros should be used to determine the status of this parameter. 
    /// The client can also check the validity of individual members of the structure by examining the wQuality, vDataValue and ftTimeStamp members to see if they are valid. 
    /// </param>
    /// <param name="dwCount">
    /// Input. number of items being passed. If dwCount is zero, only hrMastererror is returned by the call. If dwCount is nonzero, 
    /// each of phClientItems, pvValues, pwQualities, pftTimeStamps, pErrors, and the return value, if returning OPC_E_FAILED, 
    /// will return arrays of size dwCount. 
    /// </param>
    /// <param name="pwQualities">
    /// [size_is] Output. Interface-allocated array of **pwQuality values. 
    /// The client must deallocate this memory when no longer needed. For any item having an error code that is not equal to S_OK, 
    /// the value of the corresponding quality variable will be OPC_QUALITY_BAD. For any item being returned with an error code of S_OK, 
    /// the variable will contain the item’s quality. 
    /// </param>
    /// <param name="pvValues">
    /// [size_is] Output. Interface-allocated array of *pvValues. 
    /// The client must deallocate this memory when no longer needed. If an item has an error code that is not equal to S_OK, 
    /// the corresponding component of this array will have type VT_EMPTY. Otherwise, the corresponding component of this array will have type equal to the value
    /// returned by the server at item-creation time in its OPCITEMRESULT structure. 
    /// </param>
    /// <param name="phClientItems">
    /// [size_is] Input. The array of client supplied handles referring to the items. 
    /// </param>
    void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities, long[] pftTimeStamps, int[] pErrors);

    /// <summary>
    /// No quality or value arrays here; pErrors holds one HRESULT for each entry in pClienthandles.
    /// </summary>
    void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, int[] pClienthandles, int[] pErrors);

    /// <summary>
    /// Reports only that transaction dwTransid on group hGroup was cancelled, with no item arrays.
    /// </summary>
    void OnCancelComplete(int dwTransid, int hGroup);
}
#endregion Подписка клиента на значения OPC-сервера
#endregion Реализация COM-объектов
