/*
 * Implements an OPC DA group's item management and asynchronous read and write on top of a
 * DaGroupState. AddItems resolves item ids through the group's data source and registers a DaItem
 * for each one. Read and Write map server handles back to items, build a sequence from the state
 * and queue it for the shared worker threads. When a sequence finishes, FireDataCallback flattens
 * the per-item results into parallel arrays and sends them to the client's IOPCDataCallback sink,
 * whose connection point the constructor registers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dormevan.Opc
{
  class DaGroup : ConnectionPointContainer, IOPCItemMgt, IOPCAsyncIO2
  {
    /// <summary>
    /// DaGroupState clamps requested update rates to this floor.
    /// </summary>
    public static readonly TimeSpan MinimalUpdateRate = TimeSpan.FromSeconds(1);
    internal enum OpKind { OnRead, OnData, OnWrite }

    DaServerState serverState;
    DaGroupState groupState;

    internal DaGroup(DaServerState serverState, DaGroupState groupState)
    {
      this.serverState = serverState;
      this.groupState = groupState;
      // Registering this interface lets a client advise a data sink. Until a client does,
      // GetCallback in Read and Write throws CONNECT_E_NOCONNECTION.
      RegisterInterface(typeof(IOPCDataCallback).GUID);
    }

    /// <summary>
    /// This static counter is shared by all groups and incremented atomically, so each Read or
    /// Write call gets a distinct cancel id.
    /// </summary>
    static int lastCancelId;

    public void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors)
    {
      var dataSource = groupState.dataSource;
      var errors = new int[dwCount];
      int size = Marshal.SizeOf<OPCITEMRESULT>();
      // The results form one unmanaged block of dwCount structs. Every slot is written, including
      // a default result for a failed item, so client indexes line up with the error array.
      ppAddResults = Marshal.AllocCoTaskMem(dwCount * size);
      for (int i = 0; i < dwCount; i++)
      {
        var result = new OPCITEMRESULT();
        try
        {
          var def = pItemArray[i];
          var itemHandle = dataSource.FindItem(def.szItemID);
          if (itemHandle == null)
            throw OpcExceptions.UnknownItemIdException(def.szItemID);
          var browser = dataSource as IOpcBrowser;
          // Canonical type and access rights are read from item properties when the source is also
          // a browser. If it is not, or a property is absent, the field is 0.
          result.vtCanonicalDataType = (short)(browser?.FindProperty(itemHandle, (int)OpcProperty.DATA_TYPE)?.Value ?? (short)0);
          result.dwAccessRights = (int)(browser?.FindProperty(itemHandle, 5)?.Value ?? 0);
          var item = new DaItem(groupState, def.hClient, def.szItemID, itemHandle, null) { RequestedDatatype = def.vtRequestedDataType };
          result.hServer = groupState.AddServerItem(item);
          // A source that can push values gets the item as its sink. Other sources are polled from
          // DaGroupState.OnTick.
          if (dataSource.CanAdvise)
            dataSource.Advise(itemHandle, item);
          item.IsActive = def.bActive != 0;
        }
        catch (Exception e)
        {
          // Errors are recorded per item, so one bad id does not abort the rest of the batch.
          errors[i] = OpcHlp.GetHRForException(e);
        }
        Marshal.StructureToPtr(result, ppAddResults + i * size, false);
      }
      ppErrors = MarshalHlp.MarshalArray(errors);
    }

    public void Read(int dwCount, int[] phServer, int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors)
    {
      // The sink is fetched before anything is queued. A group with no advised sink fails the
      // whole call, and no read is started.
      var callback = GetCallback<IOPCDataCallback>();
      // Unknown handles are left out of the list and reported in ppErrors. The later callback
      // carries only the items that were found.
      var items = FindItems(dwCount, phServer, (item, i) => item, out ppErrors);
      pdwCancelID = Interlocked.Increment(ref lastCancelId);
      DaGroupState.EnqueueSequence(groupState.ReadSequence(items, values => FireDataCallback(dwTransactionID, OpKind.OnRead, callback, values)));
    }

    public void Write(int dwCount, int[] phServer, object[] pItemValues, int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors)
    {
      var callback = GetCallback<IOPCDataCallback>();
      // The selector receives the original index i, so each found item is paired with its own
      // value even when earlier handles were invalid.
      var itemValues = FindItems(dwCount, phServer, (item, i) => new DaItemValue(item, pItemValues[i]), out ppErrors);
      pdwCancelID = Interlocked.Increment(ref lastCancelId);
      DaGroupState.EnqueueSequence(groupState.WriteSequence(dwTransactionID, itemValues, values => FireDataCallback(dwTransactionID, OpKind.OnWrite, callback, values)));
    }

    // Элементы по серверным хэндлам; неизвестный хэндл даёт OPC_E_INVALIDHANDLE в ppErrors.
    List<T> FindItems<T>(int dwCount, int[] phServer, Func<DaItem, int, T> select, out IntPtr ppErrors)
    {
      var items = new List<T>();
      var errors = new int[dwCount];
      for (int i = 0; i < dwCount; i++)
        try
        {
          // An unknown handle throws here. The catch stores that entry's HRESULT and adds nothing,
          // so the returned list can be shorter than dwCount.
          items.Add(select(groupState.GetItemByServerHandle(phServer[i]), i));
        }
        catch (Exception e)
        {
          errors[i] = OpcHlp.GetHRForException(e);
        }
      ppErrors = MarshalHlp.MarshalArray(errors);
      return items;
    }

    void TraceArgs(params object[] args)
    {
      if (serverState.IsLoggingEnabled)
				TraceHlp3.TraceArgs(1, this, args);
    }

    /// <summary>
    /// A null value is replaced by OpcHlp.BadOpcValue, so every index still has a value, quality
    /// and timestamp. Timestamps are sent as UTC FILETIME values.
    /// </summary>
    internal void FireDataCallback(int dwTransactionID, OpKind opKind, IOPCDataCallback callback,
      IEnumerable<OpcValueForCallback> valuesForCallback)
    {
      List<int> clientHandles = new List<int>();
      List<Object> values = new List<Object>();
      List<short> qualities = new List<short>();
      List<long> timestamps = new List<long>();
      List<int> errors = new List<int>();

      foreach (OpcValueForCallback valueForCallback in valuesForCallback)
      {
        OpcValue opcValue = valueForCallback.OpcValue ?? OpcHlp.BadOpcValue;
				values.Add(opcValue.Value);
				qualities.Add((short)opcValue.Quality);
        timestamps.Add(opcValue.TimeStamp.ToFileTimeUtc());
        clientHandles.Add(valueForCallback.ClientHandle);
        errors.Add(valueForCallback.Error);
      }

      int clientGroupHandle = groupState.ClientHandle;
	    switch (opKind)
      {
        case OpKind.OnRead:
          // The master result passed to the client comes from OpcHlp.GetSuccessHResult over all
          // per-item errors.
          TraceArgs("OnReadComplete", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count);
          callback.OnReadComplete(dwTransactionID, clientGroupHandle, 0, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), values.ToArray(), qualities.ToArray(), timestamps.ToArray(), errors.ToArray());
          break;
        case OpKind.OnData:
          TraceArgs("OnDataChange", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count);
          callback.OnDataChange(dwTransactionID, clientGroupHandle, 0, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), values.ToArray(), qualities.ToArray(), timestamps.ToArray(), errors.ToArray());
          break;
        case OpKind.OnWrite:
          TraceArgs("OnWriteComplete", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), errors.Count);
          // Write completion carries only client handles and per-item error codes.
          callback.OnWriteComplete(dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), errors.ToArray());
          break;
      }
    }
  }
}
