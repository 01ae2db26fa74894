using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dormevan.Opc.DaExample;

// Приёмник обратных вызовов клиента: печатает их и запоминает, что пришло.
public class Sink : IOPCDataCallback, IOPCHDA_DataCallback
{
	readonly List<string> itemNames = new();
	readonly List<(string Callback, int ClientHandle, object Value, int Quality, DateTime Time, int Error)> received = new();
	readonly Action<string> print;

	public Sink(Action<string> print) => this.print = print;

	/// <summary>
	/// Handles are 1-based positions in itemNames, so the returned count is the handle of the name
	/// just added.
	/// </summary>
	public int AddItemName(string name)
	{
		lock (itemNames) itemNames.Add(name);
		return itemNames.Count;
	}

	/// <summary>
	/// A copy taken under the lock, so callers can enumerate it while callbacks keep arriving.
	/// </summary>
	public (string Callback, int ClientHandle, object Value, int Quality, DateTime Time, int Error)[] Received
	{
		get { lock (received) return received.ToArray(); }
	}

	public void Print(string line) => print(line);

	/// <summary>
	/// Polls every 100 ms and also counts records that arrived before the call; a timeout only
	/// prints a line and never throws.
	/// </summary>
	public void WaitFor(string callback, TimeSpan timeout)
	{
		var until = DateTime.UtcNow + timeout;
		while (!Received.Any(r => r.Callback == callback) && DateTime.UtcNow < until)
			Thread.Sleep(100);
		if (!Received.Any(r => r.Callback == callback))
			print($"   ... {callback} не пришёл за {timeout.TotalSeconds} с");
	}

	void Add(string callback, string header, int count, int[] handles, object[] values, int[] qualities, long[] times, int[] errors)
	{
		print(header);
		for (int i = 0; i < count; i++)
		{
			var time = times == null ? default : DateTime.FromFileTimeUtc(times[i]);
			string name;
			// A handle outside 1..Count, such as 0 or one from another client, prints as "?".
			lock (itemNames) name = handles[i] >= 1 && handles[i] <= itemNames.Count ? itemNames[handles[i] - 1] : "?";
			print(values == null
				? $"   [{handles[i]}] '{name}' ошибка=0x{errors[i]:X8}"
				: $"   [{handles[i]}] '{name}' = {values[i] ?? "null"} качество=0x{qualities[i]:X2} время={time:yyyy-MM-dd HH:mm:ss} UTC ошибка=0x{errors[i]:X8}");
			lock (received) received.Add((callback, handles[i], values?[i], qualities?[i] ?? 0, time, errors[i]));
		}
		// A callback with no items is still recorded, with handle 0, so WaitFor sees it.
		if (count == 0)
			lock (received) received.Add((callback, 0, null, 0, default, 0));
	}

	public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities, long[] pftTimeStamps, int[] pErrors)
		=> Add("OnDataChange", $"OnDataChange tid={dwTransid} hGroup={hGroup} итог=0x{hrMastererror:X8} элементов={dwCount}", dwCount, phClientItems, pvValues, Array.ConvertAll(pwQualities, q => (int)(ushort)q), pftTimeStamps, pErrors);

	public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities, long[] pftTimeStamps, int[] pErrors)
		=> Add("OnReadComplete", $"OnReadComplete tid={dwTransid} hGroup={hGroup} итог=0x{hrMastererror:X8} элементов={dwCount}", dwCount, phClientItems, pvValues, Array.ConvertAll(pwQualities, q => (int)(ushort)q), pftTimeStamps, pErrors);

	public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, int[] pClienthandles, int[] pErrors)
		=> Add("OnWriteComplete", $"OnWriteComplete tid={dwTransid} hGroup={hGroup} итог=0x{hrMastererr:X8} элементов={dwCount}", dwCount, pClienthandles, null, null, null, pErrors);

	public void OnCancelComplete(int dwTransid, int hGroup) => print($"OnCancelComplete tid={dwTransid} hGroup={hGroup}");

	public void OnDataChange(int dwTransactionID, int hrStatus, int dwNumItems, OPCHDA_ITEM[] pItemValues, int[] phrErrors)
	{
		// Every value of one item gets that item's handle and the first error code in phrErrors.
		foreach (var item in pItemValues)
			Add("HDA OnDataChange", $"HDA OnDataChange tid={dwTransactionID} статус=0x{hrStatus:X8} значений={item.dwCount}", item.dwCount,
				Enumerable.Repeat(item.hClient, item.dwCount).ToArray(), item.pvDataValues, item.pdwQualities, item.pftTimeStamps, Enumerable.Repeat(phrErrors[0], item.dwCount).ToArray());
	}
}
