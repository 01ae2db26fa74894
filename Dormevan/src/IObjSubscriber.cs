/*
 * Callback that receives the ids of one or more objects per Notify call.
 */
namespace Dormevan
{
    public interface IObjSubscriber
    {
        void Notify(int[] objIds);
    }
}
