/*
 * Parses a journal packet into per-item record lists: ReadAll walks the packet, and each Read
 * consumes one item header plus a length-prefixed block of JournalRecords. Record failures go into
 * the shared errors list, and the records read before the failure are kept. ReadAll stops once
 * that list is non-empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Dormevan.LPort.Trf;

internal class JournalItem
{
    public int ItemId;
    public JournalRecord[] Records = Array.Empty<JournalRecord>();

    public static JournalItem Read(BinaryReader reader, TimeSpan timeOffset, ArrayList errors)
    {
        var item = new JournalItem();
        item.ItemId = reader.ReadUInt16();

        int dataSize = reader.ReadUInt16();
        // The block is copied into its own stream, so the outer reader moves past exactly dataSize
        // bytes even when record parsing fails midway.
        var recordReader = new BinaryReader(new MemoryStream(reader.ReadBytes(dataSize)));

        ArrayList list = new();
        try
        {
            var previousTime = DateTime.MinValue;
            while (recordReader.BaseStream.Position != recordReader.BaseStream.Length)
            {
                // Only the first record carries an absolute time; each later one is a delta from
                // previousTime.
                var record = JournalRecord.Read(recordReader, list.Count == 0, previousTime, timeOffset);
                list.Add(record);
                previousTime = record.Time;
            }
        }
        catch (Exception ex)
        {
            var x = new Exception($"Ошибка при чтении журнальной переменной '{item.ItemId}'", ex);
            errors.Add(x);
        }

        item.Records = (JournalRecord[])list.ToArray(typeof(JournalRecord));

        return item;
    }

    public static JournalItem[] ReadAll(byte[] packetData, TimeSpan timeOffset, ArrayList errors)
    {
        var items = new List<JournalItem>();
        using (var reader = new BinaryReader(new MemoryStream(packetData)))
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var item = JournalItem.Read(reader, timeOffset, errors);
                items.Add(item);

                // This checks the whole list, so errors the caller passed in also end the loop
                // after the first item.
                if (errors.Count > 0)
                    break;
            }
        }
        return items.ToArray();
    }
}
