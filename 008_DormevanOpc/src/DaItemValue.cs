namespace Dormevan.Opc;
using Dormevan.Common.Hlp;
using TorteBex.Library;
using TorteBex.Library.Collections;
using MTUtils = TorteBex.Library.MTUtils;
using CollectionsHlp = TorteBex.Library.Collections.CollectionsHlp;
/// <summary>
/// Pairs an item with the value to write to it.
/// </summary>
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
