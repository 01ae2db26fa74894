using System.ComponentModel;

namespace Dormevan.AtModem
{
  /// <summary>
  /// Offers the standard baud rates for ModemSettings.BaudRate in a property grid; any other number is accepted too.
  /// </summary>
  public class BaudRateConverter : Int32Converter
  {
    /// <summary>
    /// These are suggestions only; the base GetStandardValuesExclusive stays false, so a typed
    /// value such as 14400 still converts.
    /// </summary>
    private static readonly int[] rates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) => new StandardValuesCollection(rates);
  }
}
