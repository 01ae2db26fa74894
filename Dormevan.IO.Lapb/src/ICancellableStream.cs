namespace Dormevan.IO.Lapb
{
	/// <summary>
	/// Marks a stream whose BeginRead returns an ICancellableAsyncResult.
	/// </summary>
	public interface ICancellableStream
	{
	}
}
