/*
 * HDA server base that by default reports it is not advise-aware.
 */
namespace Dormevan.Opc {
  public abstract class HdaServer : ConnectionPointContainer {
    protected internal virtual bool IsAdviseAware { get { return false; } }
  }
}
