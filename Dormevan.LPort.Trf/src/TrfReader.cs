/*
 * Low-level decoding helpers for TRF binary data: typed scalars and arrays, zero-terminated
 * strings, and absolute and packed timestamps counted in seconds from 1980 UTC. They also convert
 * values to the types written back. Read and VarType2Type agree on result types, with Float
 * widened to double and the time and BCD attribute types mapped to DateTime and byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dormevan.LPort.Trf;

internal class TrfReader
{
    static readonly DateTime zeroTime = new(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    const int TimeAttributeContainerVarType = (int)VARENUM.VT_VERSIONED_STREAM;
    const int BcdAttributeVarType = (int)VARENUM.VT_BITFIELD;

    /// <summary>
    /// Unknown types throw; time attribute containers are read as a 4-byte timestamp and BCD
    /// attributes as one raw byte.
    /// </summary>
    public static object Read(BinaryReader reader, int varType) =>
        (VarType)varType switch
        {
            VarType.Integer8 => reader.ReadSByte(),
            VarType.Integer16 => reader.ReadInt16(),
            VarType.Integer32 => reader.ReadInt32(),
            VarType.UnsignedInteger8 => reader.ReadByte(),
            VarType.UnsignedInteger16 => reader.ReadUInt16(),
            VarType.UnsignedInteger32 => reader.ReadUInt32(),
            VarType.Float => (double)reader.ReadSingle(),
            VarType.Double => reader.ReadDouble(),
            VarType.String => ReadString(reader),
            (VarType)TimeAttributeContainerVarType => ReadTime(reader),
            (VarType)BcdAttributeVarType => reader.ReadByte(),
            _ => throw new Exception($"Попытка чтения неизвестного типа {(VarType)varType}"),
        };

    public static Type VarType2Type(int varType)
    {
        if (varType == BcdAttributeVarType)
            return typeof(byte);
        if (varType == TimeAttributeContainerVarType)
            return typeof(DateTime);
        if (varType == (int)VarType.Float)
            return typeof(double);
        return VarTypeConverter.VarType2Type((VarType)varType);
    }

    /// <summary>
    /// Arrays start with three 16-bit fields: element count, one field that is skipped, and element
    /// size.
    /// </summary>
    public static object Read(BinaryReader reader, int varType, bool isArray)
    {
        if (!isArray)
            return Read(reader, varType);
        int elementCount = reader.ReadUInt16();
        reader.ReadUInt16();
        int elementSize = reader.ReadUInt16();

        ArrayList list = new();
        for (int i = 0; i < elementCount; i++)
        {
            // Each element is read from its own slice of exactly elementSize bytes, so the outer stream
            // always advances by elementSize even if the value is shorter.
            var elementReader = new BinaryReader(new MemoryStream(reader.ReadBytes(elementSize)));
            list.Add(Read(elementReader, varType));

        }

        // The result is a typed array from VarType2Type, so Float elements give double[].
        return list.ToArray(VarType2Type(varType));
    }

    public static TimeSpan ReadPackedTime(BinaryReader reader, int size)
    {
        // Size selects the width: 0 is one byte, 1 two, 2 three (a low byte then a 16-bit high
        // part), 3 four. Bytes 10 02 00 at size 2 give 0x10 + (0x0002 << 8) = 528 seconds.
        long packedTime =
            size switch
            {
                0 => reader.ReadByte(),
                1 => reader.ReadUInt16(),
                2 => reader.ReadByte() + (reader.ReadUInt16() << 8),
                3 => reader.ReadUInt32(),
                _ => throw new Exception($"неправильный размер времени - '{size}'"),
            };

        return TimeSpan.FromSeconds(packedTime);
    }

    /// <summary>
    /// Interning makes repeated names share one string instance.
    /// </summary>
    public static string ReadStringTrimmedAndInterned(BinaryReader reader) =>
        string.Intern(ReadString(reader).Trim());

    /// <summary>
    /// Reads up to, but not including, a zero byte and decodes with code page 866; a stream without
    /// a terminator ends in EndOfStreamException.
    /// </summary>
    public static string ReadString(BinaryReader reader)
    {
        List<byte> list = new();
        while (true)
        {
            byte b = reader.ReadByte();
            if (b == 0)
                break;
            list.Add(b);
        }

        return Encoding.GetEncoding(866).GetString(list.ToArray());
    }

    public static DateTime ReadTime(BinaryReader reader) =>
        ToDateTime(reader.ReadUInt32());

    /// <summary>
    /// For example, 86400 is one day after the epoch; FromDateTime reverses this and drops
    /// fractional seconds.
    /// </summary>
    public static DateTime ToDateTime(uint time) =>
        zeroTime.AddSeconds(time);

    public static uint FromDateTime(DateTime dateTime) =>
        (uint)dateTime.Subtract(zeroTime).TotalSeconds;

    static object ConvertForWriteSingle(object value, int varType) =>
        Convert.ChangeType(value, VarType2ValueTypeForWrite(varType))!;

    /// <summary> Для типов timeattributecontai и bcdattribute возвращает тот тип, что при чтении.</summary> 
    static Type VarType2ValueTypeForWrite(int varType)
    {
        if (varType == TimeAttributeContainerVarType)
            return typeof(DateTime);
        if (varType == BcdAttributeVarType)
            return typeof(byte);
        return VarTypeConverter.VarType2Type((VarType)varType);
    }

    /// <summary>
    /// Метод приводит значение переменной к типу, который соотвествует raw-значению записанному в файль-конфигурацию из OPC-клиента.
    ///     При записи в OPC-клиенте значения любой переменной приводятся к типу данных, выбранному в DCU.
    /// </summary>
    public static object ConvertForWrite(object value, int varType)
    {
        // Array var types convert element by element into a typed array of the element's write
        // type, and a null array stays null. Unlike VarType2Type, Float stays float here.
        if (IsArray(varType))
        {
            int elementVarType = ElementVarType(varType);

            if (value == null)
                return null;

            var varr = (Array)value;
            var list = new ArrayList(varr.Length);
            for (int i = 0; i < varr.Length; i++)
                list.Add(ConvertForWriteSingle(varr.GetValue(i), elementVarType));
            return list.ToArray(VarType2ValueTypeForWrite(elementVarType));
        }
        return ConvertForWriteSingle(value, ElementVarType(varType));
    }

    /// <summary>
    /// A var type counts as an array when either the VT_BYREF or the VT_BYINDEX bit is set;
    /// ElementVarType keeps only the bits in VT_TYPEMASK_TRF.
    /// </summary>
    public static bool IsArray(int varType) => (varType & (int)(VARENUM.VT_BYREF | VARENUM.VT_BYINDEX)) != 0;

    public static int ElementVarType(int varType) => varType & (int)VARENUM.VT_TYPEMASK_TRF;
}
