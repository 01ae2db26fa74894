/*
 * Converts classic OPC DA/HDA qualities, COM VT type codes and OPC values into OPC UA status
 * codes, DataType ids, value ranks and DataValues. The VT helpers clear the VT_ARRAY flag before
 * matching, so the base type and the array flag are decided separately. ConvertToDataValue sends
 * quality through the HDA path, which keeps only the low 16 bits and then applies the DA mapping.
 */
using Opc.Ua;
using System.Runtime.InteropServices;
using System;
using TorteBex.Library;

namespace Dormevan.Opc.Ua {
  internal static class ComUtils {
    // Returns the UA quality code that corresponds to the DA quality code.
    public static StatusCode GetQualityCode(OpcQuality quality) {
      var output = (StatusCode)0u;
      // Only the MASTER_QUALITY bits choose the base code. A value that matches no case leaves
      // output at raw code 0u. LAST_KNOWN and LAST_USABLE both map to UncertainLastUsableValue.
      switch (quality & OpcQuality.MASTER_QUALITY) {
        case OpcQuality.GOOD:
          output = StatusCodes.Good;
          break;
        case OpcQuality.LOCAL_OVERRIDE:
          output = StatusCodes.GoodLocalOverride;
          break;
        case OpcQuality.UNCERTAIN:
          output = StatusCodes.Uncertain;
          break;
        case OpcQuality.SUB_NORMAL:
          output = StatusCodes.UncertainSubNormal;
          break;
        case OpcQuality.SENSOR_CAL:
          output = StatusCodes.UncertainSensorNotAccurate;
          break;
        case OpcQuality.EGU_EXCEEDED:
          output = StatusCodes.UncertainEngineeringUnitsExceeded;
          break;
        case OpcQuality.LAST_USABLE:
          output = StatusCodes.UncertainLastUsableValue;
          break;
        case OpcQuality.BAD:
          output = StatusCodes.Bad;
          break;
        case OpcQuality.CONFIG_ERROR:
          output = StatusCodes.BadConfigurationError;
          break;
        case OpcQuality.NOT_CONNECTED:
          output = StatusCodes.BadNotConnected;
          break;
        case OpcQuality.COMM_FAILURE:
          output = StatusCodes.BadCommunicationError;
          break;
        case OpcQuality.DEVICE_FAILURE:
          output = StatusCodes.BadDeviceFailure;
          break;
        case OpcQuality.SENSOR_FAILURE:
          output = StatusCodes.BadSensorFailure;
          break;
        case OpcQuality.LAST_KNOWN:
          output = StatusCodes.UncertainLastUsableValue;
          break;
        case OpcQuality.OUT_OF_SERVICE:
          output = StatusCodes.BadOutOfService;
          break;
        case OpcQuality.WAITING_FOR_INITIAL_DATA:
          output = StatusCodes.UncertainInitialValue;
          break;
      }

      // Limit bits are decided apart from the master quality. They are written onto whatever code
      // the first switch produced, including the unmatched 0u case.
      switch (quality & OpcQuality.LIMIT_MASK) {
        case OpcQuality.LIMIT_LOW:
          output.LimitBits = LimitBits.Low;
          break;
        case OpcQuality.LIMIT_HIGH:
          output.LimitBits = LimitBits.High;
          break;
        case OpcQuality.LIMIT_CONST:
          output.LimitBits = LimitBits.Constant;
          break;
      }
      return output;
    }

    // Returns the UA quality code that corresponds to the HDA quality code.
    public static StatusCode GetHdaQualityCode(OpcQuality quality) {
      // Only the low 16 bits are kept before the DA mapping. For example, 0x000400C0 is mapped as
      // 0x00C0.
      return GetQualityCode((OpcQuality)(short)(quality & unchecked((OpcQuality)0xFFFF)));
    }

    // Returns the UA DataType id that corresponds to the VT type.
    public static NodeId GetDataTypeId(short input) {
      // The bitwise AND promotes to int, so Enum.ToObject is needed to get a VarEnum back.
      // Clearing VT_ARRAY (0x2000) makes 0x2005 (VT_ARRAY|VT_R8) resolve as VT_R8 and so return
      // Double.
      var vt = (VarEnum)Enum.ToObject(typeof(VarEnum), input & ~(short)VarEnum.VT_ARRAY);
      switch (vt) {
        case VarEnum.VT_I1:
          return DataTypeIds.SByte;
        case VarEnum.VT_UI1:
          return DataTypeIds.Byte;
        case VarEnum.VT_I2:
          return DataTypeIds.Int16;
        case VarEnum.VT_UI2:
          return DataTypeIds.UInt16;
        case VarEnum.VT_I4:
          return DataTypeIds.Int32;
        case VarEnum.VT_UI4:
          return DataTypeIds.UInt32;
        case VarEnum.VT_I8:
          return DataTypeIds.Int64;
        case VarEnum.VT_UI8:
          return DataTypeIds.UInt64;
        case VarEnum.VT_R4:
          return DataTypeIds.Float;
        case VarEnum.VT_R8:
          return DataTypeIds.Double;
        case VarEnum.VT_BOOL:
          return DataTypeIds.Boolean;
        case VarEnum.VT_DATE:
          return DataTypeIds.DateTime;
        case VarEnum.VT_BSTR:
          return DataTypeIds.String;
        // Currency is exposed as a String rather than a numeric UA type.
        case VarEnum.VT_CY:
          return DataTypeIds.String;
        case VarEnum.VT_EMPTY:
          return DataTypeIds.BaseDataType;
        case VarEnum.VT_VARIANT:
          return DataTypeIds.BaseDataType;
        // Any other VT code yields NodeId.Null rather than throwing.
        default:
          return NodeId.Null;
      }
    }

    // Return the OPC UA value rank.
    public static int GetValueRank(short input) {
      // Only the VT_ARRAY flag is checked, and arrays are always reported as one-dimensional.
      if ((input & (short)VarEnum.VT_ARRAY) != 0) {
        return ValueRanks.OneDimension;
      }

      return ValueRanks.Scalar;
    }

    // Returns the UA DataType id that corresponds to the VT type.
    public static NodeId GetDataTypeId(short input, out bool isArray) {
      // The same array test as GetValueRank. Passing the raw code on is correct because the
      // single-argument overload clears the flag itself.
      isArray = (input & (short)VarEnum.VT_ARRAY) != 0;
      return GetDataTypeId(input);
    }

    // Converts an OPC DA value to an OPC UA DataValue.
    public static DataValue ConvertToDataValue(OpcValue value, DateTime serverTimestamp) {
      if (value == null) {
        // A null input becomes OpcHlp.BadOpcValue, so a DataValue is still built instead of
        // failing on a null reference.
        value = OpcHlp.BadOpcValue;
      }

      // The value's own TimeStamp becomes the source timestamp, and the caller's time becomes the
      // server timestamp.
      return new DataValue(
          new Variant(value.Value),
          GetHdaQualityCode(value.Quality),
          value.TimeStamp,
          serverTimestamp);
    }
  }
}
