/*
 * Defines an asynchronous operation result that can also be cancelled.
 */
namespace Dormevan.IO.Lapb
{
    public interface ICancellableAsyncResult : System.IAsyncResult
    {
        public void Cancel();
    }
}
