/*
 * One item's result for a client callback: its client handle, its value (null for writes) and its
 * HRESULT.
 */
namespace Dormevan.Opc
{
  class OpcValueForCallback
  {
    public readonly int ClientHandle;
    public readonly OpcValue OpcValue;
    public readonly int Error;

    public OpcValueForCallback(int clientHandle, OpcValue opcValue, int error)
    {
      ClientHandle = clientHandle;
      OpcValue = opcValue;
      Error = error;
    }
  }
}
