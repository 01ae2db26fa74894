/*
 * Maps CLR types to VarType codes and back, treating arrays as the Array flag combined with the
 * element's code. Type2VarType and VarType2Type round-trip the listed primitives, DateTime, string
 * and bool; other types become Empty, which maps back to object.
 */
using System;
using TorteBex.Library;

namespace Dormevan.LPort.Trf;

public class VarTypeConverter
{
    /// <summary>
    /// Unmatched types, including object and decimal, become VarType.Empty.
    /// </summary>
    static VarType SingleType2VarType(Type type) => type switch
    {
        _ when type == typeof(short) => VarType.Integer16,
        _ when type == typeof(int) => VarType.Integer32,
        _ when type == typeof(float) => VarType.Float,
        _ when type == typeof(double) => VarType.Double,
        _ when type == typeof(DateTime) => VarType.Date,
        _ when type == typeof(string) => VarType.String,
        _ when type == typeof(bool) => VarType.Bool,
        _ when type == typeof(sbyte) => VarType.Integer8,
        _ when type == typeof(byte) => VarType.UnsignedInteger8,
        _ when type == typeof(ushort) => VarType.UnsignedInteger16,
        _ when type == typeof(uint) => VarType.UnsignedInteger32,
        _ when type == typeof(long) => VarType.Integer64,
        _ when type == typeof(ulong) => VarType.UnsignedInteger64,
        _ => VarType.Empty,
    };

    /// <summary>
    /// For example, int[] gives Array | Integer32; for a jagged array the inner array type maps to
    /// Empty.
    /// </summary>
    public static VarType Type2VarType(Type type) =>
        type.IsArray ?
            VarType.Array | SingleType2VarType(type.GetElementType()!) :
            SingleType2VarType(type);

    static Type SimpleVarType2Type(VarType varType) =>
        varType switch
        {
            VarType.Bool => typeof(bool),
            VarType.Date => typeof(DateTime),
            VarType.Double => typeof(double),
            VarType.Empty => typeof(Object),
            VarType.Float => typeof(float),
            VarType.Integer8 => typeof(sbyte),
            VarType.Integer16 => typeof(short),
            VarType.Integer32 => typeof(int),
            VarType.Integer64 => typeof(long),
            VarType.String => typeof(string),
            VarType.UnsignedInteger8 => typeof(byte),
            VarType.UnsignedInteger16 => typeof(ushort),
            VarType.UnsignedInteger32 => typeof(uint),
            VarType.UnsignedInteger64 => typeof(ulong),
            _ => typeof(Object),
        };

    /// <summary>
    /// With the Array flag set, a zero-length array of the element type is created only to obtain
    /// its type, so Array | Integer16 gives short[]; unknown codes give object.
    /// </summary>
    public static Type VarType2Type(VarType varType)
    {
        if ((varType & VarType.Array) != 0)
            return Array.CreateInstance(SimpleVarType2Type(varType & ~VarType.Array), 0).GetType();

        return SimpleVarType2Type(varType);
    }
}
