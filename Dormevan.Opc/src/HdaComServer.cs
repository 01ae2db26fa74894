using System;
using System.Threading;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Dormevan.Opc;

// Формы интерфейсов OPC HDA (как в OpcRcw.Hda), только вызываемые члены, без COM-атрибутов.
// Значения в OPCHDA_ITEM, как и в IOPCDataCallback, передаются управляемыми массивами.
public interface IOPCHDA_Server
{
  void GetItemHandles(int dwCount, string[] pszItemID, int[] phClient, out IntPtr pphServer, out IntPtr ppErrors);
}

public interface IOPCHDA_AsyncRead
{
  void AdviseRaw(int dwTransactionID, ref OPCHDA_TIME htStartTime, FILETIME ftUpdateInterval, int dwNumItems, int[] phServer,
    out int pdwCancelID, out IntPtr ppErrors);
}

public interface IOPCHDA_DataCallback
{
  void OnDataChange(int dwTransactionID, int hrStatus, int dwNumItems, OPCHDA_ITEM[] pItemValues, int[] phrErrors);
}

public struct OPCHDA_TIME
{
  public int bString;
  public string szTime;
  public FILETIME ftTime;
}

public struct OPCHDA_ITEM
{
  public int hClient;
  public int haAggregate;
  public int dwCount;
  public long[] pftTimeStamps;
  public int[] pdwQualities;
  public object[] pvDataValues;
}

/// <summary>
/// HDA-сервер, который COM создаёт на каждое подключение клиента; подписки AdviseRaw отдаёт
/// клиенту через IOPCHDA_DataCallback своей точки подключения.
/// </summary>
public class HdaComServer : HdaServer, IOPCHDA_Server, IOPCHDA_AsyncRead
{
  readonly IOpcDataSource2 dataSource;
  readonly HdaServerState serverState;
  /// <summary>
  /// Shared by every connection, so cancel ids are unique across the process and start at 1.
  /// Interlocked.Increment wraps on overflow.
  /// </summary>
  static int lastCancelId;

  public HdaComServer(IOpcDataSource2 dataSource)
  {
    this.dataSource = dataSource;
    RegisterInterface(typeof(IOPCHDA_DataCallback).GUID);
    // The state holds this server only through a WeakReference, so its worker thread ends once the
    // server is collected.
    serverState = new HdaServerState(dataSource, this);
  }

  // Источник, который сам присылает данные подписок, не опрашивается сессией.
  protected internal override bool IsAdviseAware => dataSource.CanAdvise;

  public void GetItemHandles(int dwCount, string[] pszItemID, int[] phClient, out IntPtr pphServer, out IntPtr ppErrors)
  {
    // Results line up with the input indexes. A failing item leaves its handle at 0, sets its
    // error, and does not stop the other items.
    var handles = new int[dwCount];
    var errors = new int[dwCount];
    for (int i = 0; i < dwCount; i++)
      try
      {
        var itemHandle = dataSource.FindItem(pszItemID[i]);
        if (itemHandle == null)
          throw OpcExceptions.UnknownItemIdException(pszItemID[i]);
        var item = HdaServerItem.GetHdaServerItem(phClient[i], itemHandle, pszItemID[i], dataSource);
        // ServerItems is locked on itself wherever it is read or changed, including in AdviseRaw
        // and HdaServerState.Items.
        lock (serverState.ServerItems)
          item.ServerHandle = handles[i] = serverState.ServerItems.Add(item);
      }
      catch (Exception e)
      {
        errors[i] = OpcHlp.GetHRForException(e);
      }
    // Both arrays are returned even when every item failed.
    pphServer = MarshalHlp.MarshalArray(handles);
    ppErrors = MarshalHlp.MarshalArray(errors);
  }

  public void AdviseRaw(int dwTransactionID, ref OPCHDA_TIME htStartTime, FILETIME ftUpdateInterval, int dwNumItems, int[] phServer,
    out int pdwCancelID, out IntPtr ppErrors)
  {
    // Fetched once and captured by every subscription created in this call.
    var callback = GetCallback<IOPCHDA_DataCallback>();
    // A nonzero bString selects the text time form. Otherwise the FILETIME is read as UTC.
    var startTime = htStartTime.bString != 0 ? OpcHdaTime.Parse(htStartTime.szTime) : DateTime.FromFileTimeUtc(ToLong(htStartTime.ftTime));
    // FILETIME intervals and TimeSpan ticks are both 100 ns units. For example, 10 000 000 means 1
    // s.
    var updateInterval = TimeSpan.FromTicks(ToLong(ftUpdateInterval));
    // Every item in one call gets the same cancel id.
    int cancelId = pdwCancelID = Interlocked.Increment(ref lastCancelId);
    var errors = new int[dwNumItems];
    for (int i = 0; i < dwNumItems; i++)
      try
      {
        HdaItem item;
        lock (serverState.ServerItems)
        {
          if (!serverState.ServerItems.Contains(phServer[i]))
            throw OpcExceptions.InvalidHandleException(phServer[i]);
          item = serverState.ServerItems[phServer[i]];
        }
        serverState.Advise(new HdaServerItemAdvising(serverState, item, (values, error) => OnDataChange(callback, dwTransactionID, item, values, error),
          dwTransactionID, cancelId, startTime, updateInterval, false));
      }
      catch (Exception e)
      {
        errors[i] = OpcHlp.GetHRForException(e);
      }
    ppErrors = MarshalHlp.MarshalArray(errors);
  }

  static void OnDataChange(IOPCHDA_DataCallback callback, int transactionId, HdaItem item, OpcValue[] values, Exception error)
  {
    // The same result is sent as the call status and as the error of the single item.
    int hr = OpcHlp.GetHRForException(error);
    // Качество OPC DA лежит в младшем слове качества HDA.
    var itemValues = new OPCHDA_ITEM
    {
      hClient = item.ClientHandle,
      dwCount = values.Length,
      pftTimeStamps = Array.ConvertAll(values, v => v.TimeStamp.ToFileTimeUtc()),
      pdwQualities = Array.ConvertAll(values, v => (int)(ushort)v.Quality),
      pvDataValues = Array.ConvertAll(values, v => v.Value),
    };
    // Each callback carries exactly one item.
    callback.OnDataChange(transactionId, hr, 1, new[] { itemValues }, new[] { hr });
  }

  /// <summary>
  /// The low part is cast to uint so its sign bit does not spread into the high part. For example,
  /// high 1 and low -1 give 0x1FFFFFFFF.
  /// </summary>
  static long ToLong(FILETIME time) => ((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime;
}
