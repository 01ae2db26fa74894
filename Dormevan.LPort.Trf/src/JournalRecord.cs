/*
 * Decodes one journal entry (a flags byte, a full or packed timestamp and optional extra bytes)
 * and turns it into the value an aggregate asks for. JournalItem calls Read in sequence and feeds
 * each record's time into the next one. GetAggregateValue returns the state number, a midpoint
 * between two device-item properties, or text built from the extra bytes using system journal
 * event descriptions and the device configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TorteBex.Library;

namespace Dormevan.LPort.Trf;
internal class JournalRecord
{
    private enum JournalByFloatItem
    {
        LowEu, LoLoLimit, LoLimit, Normal, HiLimit, HiHiLimit, HiEu,
    }

    /// <summary>
    /// Local names for the library aggregates that GetAggregateValue accepts for journal items.
    /// </summary>
    const Aggregate ChannelJournal = Aggregate.JournalTransitionStates;
    const Aggregate ChannelJournalByFloat = Aggregate.JournalTransitionStatesValue;
    const Aggregate MainJournal = Aggregate.JournalFiscal;
    const Aggregate MainJournalWithData = Aggregate.JournalFiscalCodeValue;
    const Aggregate MainJournalWithCodes = Aggregate.JournalFiscalCode;

    public DateTime Time;
    /// <summary>
    /// Bits 0-3 hold Value, bit 4 is clear when started, bit 5 marks extra data and bits 6-7 give
    /// the packed time size. For example, 0x65 means TimeSize 1, extra data present, started, Value
    /// 5.
    /// </summary>
    public int RawFlags; 
    public byte[] AdditionalData = Array.Empty<byte>();

    public bool IsAdditionalData => (this.RawFlags & 0x20) != 0;
    public int RawValue => this.RawFlags & 0x1F;
    public int Value => this.RawFlags & 0x0F;
    public bool IsStarted => (this.RawFlags & 0x10) == 0;
    public int TimeSize => (this.RawFlags & 0xC0) >> 6;

    public static JournalRecord Read(BinaryReader reader, bool isFirst, DateTime previousTime, TimeSpan timeOffset)
    {
        var record = new JournalRecord();

        int rawFlags = reader.ReadByte();
        record.RawFlags = rawFlags;
        // The first record's absolute time is shifted by timeOffset once. Later records add their
        // delta to that already shifted time, so the offset is not applied again.
        if (isFirst)
            record.Time = TrfReader.ReadTime(reader)
                .Add(-timeOffset);
        else
            record.Time = AddToJournalTime(previousTime, TrfReader.ReadPackedTime(reader, record.TimeSize));

        if (record.IsAdditionalData)
        {
            int size = reader.ReadByte();
            record.AdditionalData = reader.ReadBytes(size);
        }

        return record;
    }

    /// <summary>
    /// Adds in whole seconds since the 1980 epoch and drops fractions: 60 s after the epoch plus a
    /// 30 s delta gives 90 s.
    /// </summary>
    static DateTime AddToJournalTime(DateTime previousTime, TimeSpan packedTime) =>
        TrfReader.ToDateTime(TrfReader.FromDateTime(previousTime) + (uint)packedTime.TotalSeconds);

    /// <summary>
    /// Any aggregate other than NoAggregate and the five journal kinds throws.
    /// </summary>
    public object GetAggregateValue(Aggregate aggregate, TItemsExc.Item devItem, DeviceConfiguration deviceConfig) => aggregate switch
    {
        Aggregate.NoAggregate or ChannelJournal or MainJournal => Value,
        ChannelJournalByFloat => GetMidRangeValue(devItem, Value),
        MainJournalWithData => GetSystemJournalValue_WithData_String(deviceConfig),
        MainJournalWithCodes => GetSystemJournalValue_WithCodes_String(deviceConfig),
        _ => throw new Exception($"Неправильный aggregateId - '{aggregate}'"),
    };

    /// <summary>
    /// The seven states, in enum order, pick consecutive pairs from a chain of eight property ids
    /// and return the midpoint of that pair. Values 7 to 15 come back unchanged as a double.
    /// </summary>
    private static double GetMidRangeValue(TItemsExc.Item devItem, int value) => value switch
    {
        (int)JournalRecord.JournalByFloatItem.LowEu => (Convert.ToDouble(devItem.GetPropertyValueById(105)) + Convert.ToDouble(devItem.GetPropertyValueById(103))) / 2,
        (int)JournalRecord.JournalByFloatItem.LoLoLimit => (Convert.ToDouble(devItem.GetPropertyValueById(103)) + Convert.ToDouble(devItem.GetPropertyValueById(310))) / 2,
        (int)JournalRecord.JournalByFloatItem.LoLimit => (Convert.ToDouble(devItem.GetPropertyValueById(310)) + Convert.ToDouble(devItem.GetPropertyValueById(309))) / 2,
        (int)JournalRecord.JournalByFloatItem.Normal => (Convert.ToDouble(devItem.GetPropertyValueById(309)) + Convert.ToDouble(devItem.GetPropertyValueById(308))) / 2,
        (int)JournalRecord.JournalByFloatItem.HiLimit => (Convert.ToDouble(devItem.GetPropertyValueById(308)) + Convert.ToDouble(devItem.GetPropertyValueById(307))) / 2,
        (int)JournalRecord.JournalByFloatItem.HiHiLimit => (Convert.ToDouble(devItem.GetPropertyValueById(307)) + Convert.ToDouble(devItem.GetPropertyValueById(102))) / 2,
        (int)JournalRecord.JournalByFloatItem.HiEu => (Convert.ToDouble(devItem.GetPropertyValueById(102)) + Convert.ToDouble(devItem.GetPropertyValueById(104))) / 2,
        _ => value,
    };

    string GetSystemJournalValue_WithData_String(DeviceConfiguration deviceConfig)
    {
        var description = AggregateSupport.FindSystemJournalEventDescription((TrfSystemJournalEvent)this.Value);
        if (description == null)
            return this.Value.ToString();
        // This builds one entry per described data item; an item that does not fit the extra data
        // or fails to decode gets null, which prints as empty text.
        var data = description.DataItemDescriptions
            .Select(dataItemDesc => (Name: dataItemDesc.Name, Value: Safe_GetDataItemValue_String(this.AdditionalData, dataItemDesc)))
            .ToArray();
        // Property-change events carry raw property bytes, so the PropertyValue entry is replaced
        // by a value decoded against the device configuration.
        if (description.Id == TrfSystemJournalEvent.PropertyChange)
        {
            var propertyValue = Safe_GetPropertyValue_String(this.AdditionalData, deviceConfig);
            data = data.Select(item => item.Name == "PropertyValue" ? (item.Name, propertyValue) : item).ToArray();
        }
        // Produces text like 'Name: {A: 1, B: 2}'; the doubled braces are literal braces.
        return $"{description.Name}: {{{data.Select(d => $"{d.Name}: {d.Value}").JoinToString(", ")}}}";
    }

    /// <summary>
    /// Writes Value, a space, then the extra bytes as lowercase hex: Value 3 with bytes 0A FF gives
    /// '3 0aff'.
    /// </summary>
    string GetSystemJournalValue_WithCodes_String(DeviceConfiguration deviceConfig)
    {
        StringBuilder sb = new();
        sb.Append(this.Value);
        sb.Append(' ');
        foreach (byte b in this.AdditionalData)
            sb.AppendFormat("{0:x2}", b);
        return sb.ToString();
    }

    static string? Safe_GetDataItemValue_String(byte[] data, BlockTemplateItemStorage dataItemDesc)
    {
        try
        {
            // With 3 bytes (24 bits), an item at bit 16 of size 8 fits and one at bit 20 does not;
            // items that do not fit give null.
            if (dataItemDesc.Address.TotalBits + dataItemDesc.Size.TotalBits <= data.Length * 8)
            {
                var value = LPortTrfParser.GetBlockChildItemValue(data, dataItemDesc);
                if (dataItemDesc.States.Length != 0)
                {
                    var intValue = Convert.ToInt32(value);
                    // Enumerated items print the index and the state name; an index past the state
                    // list yields an empty name.
                    return $"{{{intValue}: {dataItemDesc.States.ElementAtOrDefault(intValue)}}}";
                }
                else
                {
                    return LPortTrfValueConverter.ConvertToString(value);
                }
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
        return null;
    }

    static string? Safe_GetPropertyValue_String(byte[] data, DeviceConfiguration config)
    {
        try
        {
            // The extra data holds a 16-bit item id, then a 16-bit property id, then the encoded
            // property value from offset 4. An unknown item or property gives null.
            int itemId = BitConverter.ToInt16(data, 0);
            var item = config.Items.Find(itemId);
            if (item != null)
            {
                int propertyId = BitConverter.ToInt16(data, 2);
                var property = item.Template.FindProperty(propertyId);
                if (property != null)
                {
                    using var stream = new MemoryStream(data, 4, data.Length - 4);
                    using var reader = new BinaryReader(stream);
                    var value = TItemsExc.Item.ReadPropertyValue(reader, property);
                    return LPortTrfValueConverter.ConvertPropertyValue(item, property, value);
                }
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
        return null;
    }
}
