using Dormevan.Opc;

namespace Dormevan.Tests.Opc;

// Источник данных для тестов: отвечает числом 42 и считает чтения истории.
class OpcTestSource : IOpcDataSource2
{
	public int HistoryReads;
	/// <summary>
	/// The item id serves as the item itself.
	/// </summary>
	public object FindItem(string itemId) => itemId;
	/// <summary>
	/// Because the source cannot advise, servers have to poll it.
	/// </summary>
	public bool CanAdvise => false;
	public void Advise(object item, IOpcDaServerItem serverItem) { }
	public void Unadvise(object item) { }
	public void AsyncRead(object item, AsyncReadCallback callback) => callback(new OpcValue(DateTime.UtcNow, 42, OpcQuality.Good), null);
	public void AsyncWrite(object item, object value, AsyncWriteCallback callback) => callback(null);
	public void AsyncReadHistory(object item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
	{
		// Interlocked is used because server threads count reads while the test reads the total.
		Interlocked.Increment(ref HistoryReads);
		callback(new[] { new OpcValue(DateTime.UtcNow, 1.5, OpcQuality.Good) }, null);
	}
}
