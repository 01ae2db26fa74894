using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Dormevan.LPort.OpcServer;
using Dormevan.Opc;
using Xunit;
using Dormevan.Tests.OpcUa;

namespace Dormevan.Tests.OpcCom;

/// <summary>Клиент OPC DA/HDA делает за COM его часть: вызывает методы интерфейсов серверных объектов 008 напрямую.</summary>
[Collection(nameof(UaFactoryFixture))]
public class OpcComTests
{
	const string T1 = "Прибор 1:Котельная:T1";
	const string Maximum = T1 + ":Максимум";

	[Fact]
	public void DaGroupCallsBackWithDeviceValuesAndAsyncWriteAndRead()
	{
		var sink = new Sink();
		IOPCServer da = new DaComServer(Factory.Current.DataSource2);
		var iid = typeof(IOPCItemMgt).GUID;
		// 77 is the client group handle, which every data callback must return.
		da.AddGroup("Группа", 1, 1000, 77, IntPtr.Zero, IntPtr.Zero, 0, out _, out int rate, ref iid, out object group);
		Assert.Equal(1000, rate);
		iid = typeof(IOPCDataCallback).GUID;
		((IConnectionPointContainer)group).FindConnectionPoint(ref iid, out IConnectionPoint point);
		point.Advise(sink, out _);

		OPCITEMDEF[] items = [new() { szItemID = T1, bActive = 1, hClient = 5 }, new() { szItemID = "Прибор 1:Нет такого", bActive = 1, hClient = 6 }];
		((IOPCItemMgt)group).AddItems(2, items, out IntPtr results, out IntPtr errors);
		// Each item gets its own error: 0 for T1 and OPC_E_UNKNOWNITEMID for the unknown name.
		Assert.Equal([0, HResults.OPC_E_UNKNOWNITEMID], Ints(errors, 2));
		int hT1 = Marshal.PtrToStructure<OPCITEMRESULT>(results).hServer;
		// The caller owns the result array COM returns and frees it with CoTaskMem.
		Marshal.FreeCoTaskMem(results);

		var change = sink.Next("OnDataChange");
		// 5 is T1's client handle, and 0xC0 is OPC quality Good.
		Assert.Equal((77, 5, 0xC0), (change.Group, change.Handles.Single(), change.Qualities[0]));
		Assert.InRange(Convert.ToDouble(change.Values[0]), 55, 65);
		// Times arrive as FILETIME values in UTC.
		Assert.InRange(DateTime.FromFileTimeUtc(change.Times[0]), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

		var io = (IOPCAsyncIO2)group;
		io.Write(1, [hT1], [30.25], 102, out _, out errors);
		Assert.Equal([0], Ints(errors, 1));
		var write = sink.Next("OnWriteComplete");
		Assert.Equal((102, 5, 0), (write.TransactionId, write.Handles.Single(), write.Errors[0]));
		// The read comes after the write has completed, so it must return the 30.25 that was
		// written.
		io.Read(1, [hT1], 101, out _, out errors);
		Assert.Equal([0], Ints(errors, 1));
		var read = sink.Next("OnReadComplete");
		Assert.Equal((101, 30.25, 0xC0), (read.TransactionId, Convert.ToDouble(read.Values.Single()), read.Qualities[0]));
	}

	[Fact]
	public void HdaAdviseRawSendsTheDeviceHistory()
	{
		var sink = new Sink();
		var hda = new HdaComServer(Factory.Current.DataSource2);
		var iid = typeof(IOPCHDA_DataCallback).GUID;
		((IConnectionPointContainer)hda).FindConnectionPoint(ref iid, out IConnectionPoint point);
		point.Advise(sink, out _);
		((IOPCHDA_Server)hda).GetItemHandles(1, [Maximum], [9], out IntPtr handles, out IntPtr errors);
		Assert.Equal([0], Ints(errors, 1));

		// The start time is given as a relative string, three hours before now.
		var start = new OPCHDA_TIME { bString = 1, szTime = "NOW-3H" };
		((IOPCHDA_AsyncRead)hda).AdviseRaw(201, ref start, default, 1, Ints(handles, 1), out _, out errors);
		Assert.Equal([0], Ints(errors, 1));
		var history = sink.Next("OnHdaDataChange");
		Assert.Equal((201, 9), (history.TransactionId, history.Handles[0]));
		Assert.InRange(history.Values.Length, 3, 4);
		Assert.All(history.Qualities, q => Assert.Equal(0xC0, q));
		Assert.All(history.Times, t => Assert.InRange(DateTime.FromFileTimeUtc(t), DateTime.UtcNow.AddHours(-3), DateTime.UtcNow));
	}

	/// <summary>
	/// Frees the array after copying it, so each COM out array may go through here only once.
	/// </summary>
	static int[] Ints(IntPtr ptr, int count)
	{
		var result = new int[count];
		Marshal.Copy(ptr, result, 0, count);
		Marshal.FreeCoTaskMem(ptr);
		return result;
	}

	record Call(string Name, int TransactionId, int Group, int[] Handles, object[] Values, int[] Qualities, long[] Times, int[] Errors);

	class Sink : IOPCDataCallback, IOPCHDA_DataCallback
	{
		readonly BlockingCollection<Call> calls = new();

		public Call Next(string name)
		{
			// Callbacks with another name are skipped; if none with this name comes within 45 s of
			// the last one, a TimeoutException is thrown.
			while (calls.TryTake(out var call, TimeSpan.FromSeconds(45)))
				if (call.Name == name)
					return call;
			throw new TimeoutException(name);
		}

		public void OnDataChange(int tid, int group, int quality, int error, int count, int[] handles, object[] values, short[] qualities, long[] times, int[] errors)
			=> calls.Add(new("OnDataChange", tid, group, handles, values, Array.ConvertAll(qualities, q => (int)q), times, errors));

		public void OnReadComplete(int tid, int group, int quality, int error, int count, int[] handles, object[] values, short[] qualities, long[] times, int[] errors)
			=> calls.Add(new("OnReadComplete", tid, group, handles, values, Array.ConvertAll(qualities, q => (int)q), times, errors));

		public void OnWriteComplete(int tid, int group, int error, int count, int[] handles, int[] errors)
			=> calls.Add(new("OnWriteComplete", tid, group, handles, null, null, null, errors));

		public void OnCancelComplete(int tid, int group) { }

		public void OnDataChange(int tid, int status, int count, OPCHDA_ITEM[] items, int[] errors)
			=> calls.Add(new("OnHdaDataChange", tid, 0, [items[0].hClient], items[0].pvDataValues, items[0].pdwQualities, items[0].pftTimeStamps, errors));
	}
}
