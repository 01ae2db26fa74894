using System;
using System.Runtime.InteropServices;

namespace Dormevan.Opc;

// Формы интерфейсов OPC DA (как в OpcRcw.Da), только вызываемые члены; как и IOPCDataCallback,
// объявлены здесь без COM-атрибутов. Выходные массивы выделяются в CoTaskMem, освобождает вызывающий.
public interface IOPCServer
{
  void AddGroup(string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup, IntPtr pTimeBias, IntPtr pPercentDeadband,
    int dwLCID, out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid, out object ppUnk);
}

public interface IOPCItemMgt
{
  void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors);
}

public interface IOPCAsyncIO2
{
  void Read(int dwCount, int[] phServer, int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors);
  void Write(int dwCount, int[] phServer, object[] pItemValues, int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors);
}

/// <summary>
/// Sequential layout with the fields in this order is what lets the array marshal to the native
/// struct; reordering or resizing fields breaks it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct OPCITEMDEF
{
  [MarshalAs(UnmanagedType.LPWStr)] public string szAccessPath;
  [MarshalAs(UnmanagedType.LPWStr)] public string szItemID;
  public int bActive;
  public int hClient;
  public int dwBlobSize;
  public IntPtr pBlob;
  public short vtRequestedDataType;
  public short wReserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct OPCITEMRESULT
{
  public int hServer;
  public short vtCanonicalDataType;
  public short wReserved;
  public int dwAccessRights;
  public int dwBlobSize;
  public IntPtr pBlob;
}

/// <summary>
/// DA-сервер, который COM создаёт на каждое подключение клиента; группы (DaGroup) он отдаёт клиенту
/// из AddGroup, данные берёт из источника.
/// </summary>
public class DaComServer : DaServer, IOPCServer
{
  readonly IOpcDataSource2 dataSource;
  readonly DaServerState serverState;

  public DaComServer(IOpcDataSource2 dataSource)
  {
    this.dataSource = dataSource;
    serverState = new DaServerState(this);
  }

  public void AddGroup(string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup, IntPtr pTimeBias, IntPtr pPercentDeadband,
    int dwLCID, out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid, out object ppUnk)
  {
    // A null pTimeBias or pPercentDeadband pointer counts as not given and becomes 0; otherwise
    // the value is read from the caller's memory.
    var groupState = new DaGroupState(serverState, dataSource, szName, dwRequestedUpdateRate, bActive != 0, hClientGroup,
      pTimeBias == IntPtr.Zero ? 0 : Marshal.ReadInt32(pTimeBias), pPercentDeadband == IntPtr.Zero ? 0 : MarshalHlp.ReadSingle(pPercentDeadband), dwLCID);
    // The COM group object is attached before the state is registered, so the registered group
    // already has it.
    groupState.daGroup = new DaGroup(serverState, groupState);
    serverState.AddGroup(groupState);
    phServerGroup = groupState.ServerHandle;
    // Reports the rate as stored, after the minimum is applied; e.g. a request of 250 comes back
    // as 1000.
    pRevisedUpdateRate = groupState.UpdateRateMilliseconds;
    ppUnk = groupState.daGroup;
  }
}
