/*
 * Numeric codes naming value types; Array, 0x2000, is a single bit set apart from every scalar
 * code.
 */
namespace Dormevan.LPort.Trf
{
	public enum VarType
	{
		Empty = 0,
		Integer16 = 2,
		Integer32 = 3,
		Float = 4,
		Double = 5,
		Date = 7,
		String = 8,
		Bool = 11,
		Integer8 = 16,
		UnsignedInteger8 = 17,
		UnsignedInteger16 = 18,
		UnsignedInteger32 = 19,
		Integer64 = 20,
		UnsignedInteger64 = 21,
		Array = 0x2000,
	}
}
