/*
 * Describes how a source variable appears in UA: its DataType node id, a scalar or one-dimensional
 * value rank, whether deadband filtering applies, and optionally which encodings it supports.
 * Instances are built either from a COM VT code, which goes through ComUtils for the type and
 * array flag, or directly from a NodeId. Fields are only assigned in the constructors and read
 * through the properties.
 */
using System.Runtime.InteropServices;
using Opc.Ua;

namespace Dormevan.Opc.Ua {
  internal class SourceDataType {
    /// <summary>
    /// Shared placeholder with a Null type id, scalar rank, no deadband and no encodings.
    /// </summary>
    private static readonly SourceDataType m_Unknown = new SourceDataType();

    /// <summary>
    /// One shared array of the DefaultXml and DefaultBinary encoding names. Every DefaultEncodings
    /// read returns this same instance.
    /// </summary>
    private static readonly QualifiedName[] m_DefaultEncodings = new QualifiedName[] {
      new QualifiedName(BrowseNames.DefaultXml),
      new QualifiedName(BrowseNames.DefaultBinary)
    };

    public NodeId m_datatypeId;
    public int m_valueRank;
    public bool m_supportsDeadband;
    /// <summary>
    /// Stays null unless the encodings constructor was used.
    /// </summary>
    public QualifiedName[] m_supportedEncodings;

    private SourceDataType() {
      m_datatypeId = NodeId.Null;
      m_valueRank = ValueRanks.Scalar;
      m_supportsDeadband = false;
    }

    /// <summary>
    /// Deadband support is decided from the VT code with the array flag cleared, so an array of a
    /// numeric type also supports deadband.
    /// </summary>
    public SourceDataType(short vartype) {
      bool isArray = false;
      m_datatypeId = ComUtils.GetDataTypeId(vartype, out isArray);
      m_valueRank = (isArray) ? ValueRanks.OneDimension : ValueRanks.Scalar;

      if (vartype == (short)VarEnum.VT_BSTR) {
        m_valueRank = ValueRanks.Scalar;
      }

      m_supportsDeadband = false;

      // Only the signed and unsigned integer types and the two floating types qualify. BOOL, DATE,
      // CY, BSTR and all other codes keep false.
      switch ((VarEnum)(vartype & ~(short)VarEnum.VT_ARRAY)) {
        case VarEnum.VT_I1:
        case VarEnum.VT_I2:
        case VarEnum.VT_I4:
        case VarEnum.VT_I8:
        case VarEnum.VT_R4:
        case VarEnum.VT_R8:
        case VarEnum.VT_UI1:
        case VarEnum.VT_UI2:
        case VarEnum.VT_UI4:
        case VarEnum.VT_UI8: {
            m_supportsDeadband = true;
            break;
          }
      }
    }

    public SourceDataType(NodeId datatypeId, bool isArray) {
      m_datatypeId = datatypeId;
      m_valueRank = (isArray) ? ValueRanks.OneDimension : ValueRanks.Scalar;
      m_supportsDeadband = false;
    }

    public SourceDataType(NodeId datatypeId, bool isArray, bool supportsDeadband) {
      m_datatypeId = datatypeId;
      m_valueRank = (isArray) ? ValueRanks.OneDimension : ValueRanks.Scalar;
      m_supportsDeadband = supportsDeadband;
    }

    public SourceDataType(NodeId datatypeId, bool isArray, QualifiedName[] supportedEncodings) {
      m_datatypeId = datatypeId;
      m_valueRank = (isArray) ? ValueRanks.OneDimension : ValueRanks.Scalar;
      m_supportsDeadband = false;
      m_supportedEncodings = supportedEncodings;
    }

    public static SourceDataType Unknown {
      get { return m_Unknown; }
    }

    public static QualifiedName[] DefaultEncodings {
      get { return m_DefaultEncodings; }
    }

    public NodeId DataTypeId {
      get { return m_datatypeId; }
    }

    public int ValueRank {
      get { return m_valueRank; }
    }

    public bool SupportsDeadband {
      get { return m_supportsDeadband; }
    }

    /// <summary>
    /// Returns false when no encodings were supplied. Otherwise it scans the entries in order for
    /// one equal under the == operator.
    /// </summary>
    public bool SupportsEncoding(QualifiedName encoding) {
      if (m_supportedEncodings != null) {
        for (int ii = 0; ii < m_supportedEncodings.Length; ii++) {
          if (encoding == m_supportedEncodings[ii]) {
            return true;
          }
        }
      }

      return false;
    }
  }
}
