using System;
using System.Runtime.InteropServices;
using System.Threading;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Dormevan.Opc.DaExample;

// Часть COM и клиента: серверные объекты создаются так, как их создала бы фабрика классов, а методы
// их интерфейсов вызываются напрямую (без прокси и DCOM). Выходные массивы сервер выделяет в
// CoTaskMem, клиент читает их через Marshal и освобождает.
public static class ComClient
{
	// DA: группа, подписка IOPCDataCallback, элементы, OnDataChange, асинхронные запись и чтение.
	public static void RunDa(IOpcDataSource2 dataSource, string[] itemIds, string writeItemId, object writeValue, Sink sink, TimeSpan wait)
	{
		IOPCServer server = new DaComServer(dataSource);
		var deadband = Marshal.AllocCoTaskMem(sizeof(float));
		Marshal.Copy(new[] { 0f }, 0, deadband, 1);
		var iid = typeof(IOPCItemMgt).GUID;
		server.AddGroup("Пример", 1, 1000, 77, IntPtr.Zero, deadband, 0, out int hGroup, out int rate, ref iid, out object group);
		Marshal.FreeCoTaskMem(deadband);
		sink.Print($"DA: AddGroup -> hServerGroup={hGroup}, скорость {rate} мс");

		iid = typeof(IOPCDataCallback).GUID;
		((IConnectionPointContainer)group).FindConnectionPoint(ref iid, out IConnectionPoint cp);
		cp.Advise(sink, out int cookie);
		sink.Print($"DA: Advise IOPCDataCallback -> cookie={cookie}");

		var ids = Array.IndexOf(itemIds, writeItemId) >= 0 ? itemIds : [.. itemIds, writeItemId];
		var defs = Array.ConvertAll(ids, id => new OPCITEMDEF { szItemID = id, bActive = 1, hClient = sink.AddItemName(id) });
		((IOPCItemMgt)group).AddItems(defs.Length, defs, out IntPtr pResults, out IntPtr pErrors);
		var errors = ReadInts(ref pErrors, defs.Length);
		var hServer = new int[defs.Length];
		int size = Marshal.SizeOf<OPCITEMRESULT>();
		for (int i = 0; i < defs.Length; i++)
		{
			var result = Marshal.PtrToStructure<OPCITEMRESULT>(pResults + i * size);
			hServer[i] = result.hServer;
			sink.Print($"DA: AddItems '{ids[i]}' -> hServer={result.hServer} vt={result.vtCanonicalDataType} права={result.dwAccessRights} ошибка=0x{errors[i]:X8}");
		}
		Marshal.FreeCoTaskMem(pResults);

		sink.WaitFor("OnDataChange", wait);
		var asyncIO = (IOPCAsyncIO2)group;
		var hWrite = hServer[Array.IndexOf(ids, writeItemId)];
		asyncIO.Write(1, [hWrite], [writeValue], 102, out int cancelWrite, out pErrors);
		sink.Print($"DA: Write tid=102 '{writeItemId}' := {writeValue} -> cancelId={cancelWrite} ошибки=[{Hex(ReadInts(ref pErrors, 1))}]");
		sink.WaitFor("OnWriteComplete", wait);
		asyncIO.Read(hServer.Length, hServer, 101, out int cancelRead, out pErrors);
		sink.Print($"DA: Read tid=101 -> cancelId={cancelRead} ошибки=[{Hex(ReadInts(ref pErrors, hServer.Length))}]");
		sink.WaitFor("OnReadComplete", wait);
	}

	// HDA: дескрипторы элементов, подписка IOPCHDA_DataCallback, AdviseRaw с начала истории.
	public static void RunHda(IOpcDataSource2 dataSource, string itemId, string startTime, Sink sink, TimeSpan wait)
	{
		var server = new HdaComServer(dataSource);
		var iid = typeof(IOPCHDA_DataCallback).GUID;
		((IConnectionPointContainer)server).FindConnectionPoint(ref iid, out IConnectionPoint cp);
		cp.Advise(sink, out int cookie);
		sink.Print($"HDA: Advise IOPCHDA_DataCallback -> cookie={cookie}");

		int hClient = sink.AddItemName(itemId);
		((IOPCHDA_Server)server).GetItemHandles(1, [itemId], [hClient], out IntPtr pHandles, out IntPtr pErrors);
		var hServer = ReadInts(ref pHandles, 1);
		sink.Print($"HDA: GetItemHandles '{itemId}' -> hServer={hServer[0]} ошибка=0x{ReadInts(ref pErrors, 1)[0]:X8}");

		var start = new OPCHDA_TIME { bString = 1, szTime = startTime };
		var interval = new FILETIME { dwLowDateTime = (int)TimeSpan.FromSeconds(1).Ticks };
		((IOPCHDA_AsyncRead)server).AdviseRaw(201, ref start, interval, 1, hServer, out int cancelId, out pErrors);
		sink.Print($"HDA: AdviseRaw tid=201 с '{startTime}' -> cancelId={cancelId} ошибка=0x{ReadInts(ref pErrors, 1)[0]:X8}");
		sink.WaitFor("HDA OnDataChange", wait);
	}

	static string Hex(int[] errors) => string.Join(", ", Array.ConvertAll(errors, e => $"0x{e:X8}"));

	static int[] ReadInts(ref IntPtr ptr, int count)
	{
		var result = new int[count];
		Marshal.Copy(ptr, result, 0, count);
		MarshalHlp.FreeCoTaskMem(ref ptr);
		return result;
	}
}
