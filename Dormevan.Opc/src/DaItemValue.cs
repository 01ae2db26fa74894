/*
 * Pairs a group item with the value a client asked to write to it.
 */
namespace Dormevan.Opc;
class DaItemValue
{
  public readonly DaItem ServerItem;
  public readonly object Value;

  public DaItemValue(DaItem serverItem, object value)
  {
    ServerItem = serverItem;
    Value = value;
  }
}
