/*
 * Reads one item's statistics: a 16-bit item id resolved against the device items, then a
 * length-prefixed block decoded into StatisticRecords using that item's layout. The block sits in
 * its own stream, so the outer reader skips exactly its length. A record failure goes to errors,
 * and the records read so far are kept.
 */
using System;
using System.Collections;
using System.IO;

namespace Dormevan.LPort.Trf;

internal class StatisticItem
{
    public int ItemId;
    public TItemsExc.Item DeviceItem;
    public StatisticRecord[] Records = Array.Empty<StatisticRecord>();

    public static StatisticItem Read(BinaryReader reader, TItemsExc items, TimeSpan timeOffset, ArrayList errors)
    {
        var item = new StatisticItem();

        item.ItemId = reader.ReadUInt16();
        var deviceItem = items.Find(item.ItemId);
        // An unknown id throws instead of going to errors, because Read needs the device item to
        // know the record layout.
        if (deviceItem == null)
            throw new Exception($"Статистика для неизвестного item-а '{item.ItemId}'");
        item.DeviceItem = deviceItem;

        int dataSize = reader.ReadUInt16();
        var recordReader = new BinaryReader(new MemoryStream(reader.ReadBytes(dataSize)));

        ArrayList list = new();
        try
        {
            while (recordReader.BaseStream.Position != recordReader.BaseStream.Length)
            {
                var record = StatisticRecord.Read(recordReader, deviceItem, timeOffset);
                list.Add(record);
            }
        }
        catch (Exception ex)
        {
            var x = new Exception($"Ошибка при чтении статистической переменной '{item.ItemId}'", ex);
            errors.Add(x);
        }

        item.Records = (StatisticRecord[])list.ToArray(typeof(StatisticRecord));

        return item;
    }
}
