/*
 * Adapts an older data source, which addresses elements by `object[]` paths from the root, to the
 * `IOpcDataSource2` and browser interfaces. Each node or item handle handed out is such a path,
 * and null stands for the root. Names are encoded on the way out and decoded when full names or
 * child names are resolved. Items that `itemForProperty_Getter` returns for an item's properties
 * can be found by name as extra children, although plain child listing omits them. Reads and
 * history reads go to the old source, writes go to the `itemValueWriter` delegate, and `CanAdvise`
 * reports the flag given to the constructor.
 */
using System;
using TorteBex.Library;
using Dormevan.Opc;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Dormevan.LPort.Remote;
using Dormevan.LPort.OpcServer.Util.NameEncoders;

namespace Dormevan.LPort.OpcServer
{
internal class OpcDataSourceWrapper2_WithSupportForPropertyItems : IOpcDataSource2, IOpcBrowser, IOpcBrowser_FindChildNode
{
    IOpcDataSource oldDataSource;
    bool canAdviseDa;
    ItemForProperty_Getter itemForProperty_Getter;
    ItemValueWriter itemValueWriter;
    char pathSeparator;
    INameEncoder nameEncoder;

    public OpcDataSourceWrapper2_WithSupportForPropertyItems(IOpcDataSource oldDataSource, bool canAdviseDa, ItemForProperty_Getter itemForProperty_Getter, ItemValueWriter itemValueWriter, char pathSeparator, INameEncoder nameEncoder)
    {
        this.oldDataSource = oldDataSource;
        this.canAdviseDa = canAdviseDa;
        this.itemForProperty_Getter = itemForProperty_Getter;
        this.itemValueWriter = itemValueWriter;
        this.pathSeparator = pathSeparator;
        // A null encoder is replaced by the identity encoder, so the encode and decode calls below
        // need no null checks.
        this.nameEncoder = nameEncoder ?? IdentityNameEncoder.Instance;
    }

    object IOpcDataSource2.FindItem(string itemId)
    {
        // Item handles are the same paths that browsing uses; an unknown id gives null.
        return ((IOpcBrowser)this).FindNode(itemId);
    }

    void IOpcDataSource2.AsyncRead(object item, AsyncReadCallback callback)
    {
        // The handle is cast back to a path; a handle of any other type throws
        // `InvalidCastException`.
        oldDataSource.AsyncRead((object[])item, callback);
    }

    void IOpcDataSource2.AsyncWrite(object item, object value, AsyncWriteCallback callback)
    {
        // Through `GetPath`, a null item becomes the empty root path before it reaches the writer.
        var path = GetPath(item);
        itemValueWriter(path, value, callback);
    }

    void IOpcDataSource2.AsyncReadHistory(object item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
    {
        oldDataSource.AsyncReadHistory((object[])item, startTime, endTime, callback);
    }

    bool IOpcDataSource2.CanAdvise
    {
        get { return canAdviseDa; }
    }

    void IOpcDataSource2.Advise(object item, IOpcDaServerItem serverItem)
    {
    }

    void IOpcDataSource2.Unadvise(object item)
    {
    }

    ICollection IOpcBrowser.GetNodeChildren(object node)
    {
        var path = GetPath(node);
        // Only the old source's own children are listed, without property items. Each child
        // becomes a path one element longer; for example, node `[a]` with children `b` and `c`
        // yields `[a,b]` and `[a,c]`. `ToArray` builds the list at once.
        return oldDataSource.GetElementChilds(path).Cast<object>().Select(child => AddChild(path, child)).ToArray();
    }

    string IOpcBrowser.GetNodeName(object node)
    {
        var path = GetPath(node);
        var name = oldDataSource.GetElementName(path);
        return nameEncoder.EncodeName(name);
    }

    bool IOpcBrowser.IsItem(object node)
    {
        var path = GetPath(node);
        return oldDataSource.IsItem(path);
    }

    string IOpcBrowser.GetNodeFullName(object node)
    {
        var path = GetPath(node);
        // The full name is built from encoded segment names, joined by `pathSeparator`, with
        // escaping done by the helper.
        return DataSourceHlp.GetFullName_WithEscape(oldDataSource, path, pathSeparator, nameEncoder.EncodeName);
    }

    object IOpcBrowser.FindNode(string fullName)
    {
        // Decoding is applied per segment during the search, so property items are also reachable
        // by full name.
        return DataSourceHlp_WithSupportForPropertyItems.FindPath(oldDataSource, itemForProperty_Getter, fullName, pathSeparator, nameEncoder.DecodeName);
    }

    ItemProperty[] IOpcBrowser.GetItemProperties(object item)
    {
        var path = GetPath(item);
        return Array.ConvertAll(oldDataSource.GetItemProperties(path), property => new ItemProperty(property.PropertyId, property.HdaAttributeId, nameEncoder.EncodeName(property.Name), nameEncoder.EncodeName(property.Description), property.Value, property.ValueType));
    }

    object IOpcBrowser.GetNodeForProperty(object itemNode, ItemProperty property)
    {
        // Unlike `GetPath`, a non-array node, null included, yields null here instead of the root
        // or an exception.
        var path = itemNode as object[];
        if (path != null)
        {
            var item = itemForProperty_Getter(path, property);
            if (item != null)
            {
                // Returns the item path extended by the property's item, matching what full-name
                // lookup would find for that property.
                return DataSourceHlp.AddToPath(path, item);
            }
        }
        return null;
    }

    object IOpcBrowser_FindChildNode.FindChildNode(object node, string childName)
    {
        var path = GetPath(node);
        return DataSourceHlp_WithSupportForPropertyItems.FindChildElementPath(oldDataSource, itemForProperty_Getter, path, childName, nameEncoder.DecodeName);
    }

    /// <summary>
    /// Null means the root, giving an empty path; any non-array node throws on the cast.
    /// </summary>
    static object[] GetPath(object node)
    {
        return node == null ? Array<object>.Empty : (object[])node;
    }

    /// <summary>
    /// Copies into a new array, so parent paths already handed out are never changed. Example:
    /// `[a,b]` plus `c` gives a new `[a,b,c]`.
    /// </summary>
    static object[] AddChild(object[] path, object child)
    {
        object[] result = new object[path.Length + 1];
        Array.Copy(path, 0, result, 0, path.Length);
        result[path.Length] = child;
        return result;
    }
}


/// <summary>
/// Помощник для работы с элементами OPC в терминах строк
/// </summary>
static class DataSourceHlp_WithSupportForPropertyItems
{
    /// <summary>
    /// Поиск искомого элемента по полному пути (вида Путь->К->Элементу). В случае, когда искомого элемента не обнаружено возвращает null
    /// </summary>
    /// <param name="dataSource">Источник данных</param>
    /// <param name="fullName">Полное имя элемента</param>
    /// <param name="pathSeparator">Разделитель при разборе полного имени</param>
    /// <returns>Путь к искомому элементу</returns>
    public static object[] FindPath(IOpcDataSource dataSource, ItemForProperty_Getter itemForProperty_Getter, string fullName, char pathSeparator, Getter<string, string> nameDecoder)
    {
        // An empty name resolves to the root (an empty path), not to null.
        object[] result = Array<object>.Empty;
        if (String.IsNullOrEmpty(fullName))
            return result;
        // Each segment is decoded and looked up in turn under the path found so far. For example,
        // `"A.B"` with `'.'` finds `A` under the root, then `B` under `[A]`. There is no escape
        // handling here, and consecutive separators give empty segments that are looked up like
        // any name.
        string[] childNames = fullName.Split(pathSeparator);
        foreach (string childName in childNames)
        {
            object[] childPath = FindChildElementPath(dataSource, itemForProperty_Getter, result, childName, nameDecoder);
            if (childPath == null)
                return null;
            result = childPath;
        }
        return result;
    }

    public static object[] FindChildElementPath(IOpcDataSource dataSource, ItemForProperty_Getter itemForProperty_Getter, object[] path, string childName, Getter<string, string> nameDecoder)
    {
        // The name is decoded once. If the source offers its own child lookup, that result is
        // returned as is and property items are not searched.
        string correctChildName = nameDecoder(childName);
        IOpcDataSource_FindChild tryFindChild = ServiceProviderHlp.GetService<IOpcDataSource_FindChild>(dataSource);
        if (tryFindChild != null)
        { //специальный метод, ищущий в элементе с помощью быстрой идентидфикации по именам
            return tryFindChild.FindChild(path, correctChildName);
        }
        // Otherwise a linear scan runs, and the first exact, case-sensitive name match wins.
        // Ordinary children come before property items, so with duplicate names the earliest child
        // is chosen.
        foreach (object child in EnumerateAllChilds(dataSource, itemForProperty_Getter, path))
        {
            object[] childPath = DataSourceHlp.AddToPath(path, child);
            if (dataSource.GetElementName(childPath) == correctChildName)
            {
                return childPath;
            }
        }
        return null;
    }

    /// <summary>
    /// A lazy iterator, so a scan that matches an ordinary child never fetches properties. Property
    /// items are added only for elements the source marks as items, and null results from the
    /// getter are skipped.
    /// </summary>
    static IEnumerable EnumerateAllChilds(IOpcDataSource dataSource, ItemForProperty_Getter itemForProperty_Getter, object[] path)
    {
        foreach (object child in dataSource.GetElementChilds(path))
        {
            yield return child;
        }
        if (dataSource.IsItem(path))
        {
            ItemProperty[] props = dataSource.GetItemProperties(path);
            foreach (ItemProperty prop in props)
            {
                object child = itemForProperty_Getter(path, prop);
                if (child != null)
                {
                    yield return child;
                }
            }
        }
    }
}
}
