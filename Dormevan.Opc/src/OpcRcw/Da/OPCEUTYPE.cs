/*
 * Lists three engineering-unit type codes, numbered 0 to 2.
 */
namespace OpcRcw.Da;

public enum OPCEUTYPE
{
    OPC_NOENUM = 0,
    OPC_ANALOG = 0x1,
    OPC_ENUMERATED = 0x2
}
