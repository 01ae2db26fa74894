using System;
using System.Collections;
using System.Collections.Generic;

namespace Dormevan.Opc
{
  class DaGroup : ConnectionPointContainer
  {
    /// <summary>
    /// Lower bound for every group update rate; requested rates below it are raised.
    /// </summary>
    public static readonly TimeSpan MinimalUpdateRate = TimeSpan.FromSeconds(1);
    internal enum OpKind { OnRead, OnData, OnWrite }

    DaServerState serverState;
    DaGroupState groupState;

    internal DaGroup(DaServerState serverState, DaGroupState groupState)
    {
      this.serverState = serverState;
      this.groupState = groupState;
    }

    void TraceArgs(params object[] args)
    {
      if (serverState.IsLoggingEnabled)
				TraceHlp3.TraceArgs(1, this, args);
    }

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
        // Items without a value, such as write results or failed reads, are sent with
        // OpcHlp.BadOpcValue so the arrays stay aligned with the client handles.
        OpcValue opcValue = valueForCallback.OpcValue ?? OpcHlp.BadOpcValue;
				values.Add(opcValue.Value);
				qualities.Add((short)opcValue.Quality);
        // OPC DA callbacks carry timestamps as UTC FILETIME values.
        timestamps.Add(opcValue.TimeStamp.ToFileTimeUtc());
        clientHandles.Add(valueForCallback.ClientHandle);
        errors.Add(valueForCallback.Error);
      }

      int clientGroupHandle = groupState.ClientHandle;
	    switch (opKind)
      {
        case OpKind.OnRead:
          TraceArgs("OnReadComplete", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count);
          // The transaction id is passed through unchanged; the 0 is the master quality argument.
          callback.OnReadComplete(dwTransactionID, clientGroupHandle, 0, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), values.ToArray(), qualities.ToArray(), timestamps.ToArray(), errors.ToArray());
          break;
        case OpKind.OnData:
          TraceArgs("OnDataChange", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count);
          callback.OnDataChange(dwTransactionID, clientGroupHandle, 0, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), values.ToArray(), qualities.ToArray(), timestamps.ToArray(), errors.ToArray());
          break;
        case OpKind.OnWrite:
          TraceArgs("OnWriteComplete", dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), errors.Count);
          // Write completion sends only handles and per-item errors, with no values, qualities or
          // timestamps.
          callback.OnWriteComplete(dwTransactionID, clientGroupHandle, OpcHlp.GetSuccessHResult(errors), clientHandles.Count, clientHandles.ToArray(), errors.ToArray());
          break;
      }
    }
  }
}
