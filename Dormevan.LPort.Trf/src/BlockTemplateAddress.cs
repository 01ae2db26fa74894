using System;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Адрес элемента в контексте блочного шаблона
    /// </summary>
    public struct BlockTemplateAddress
    {
        /// <summary>
        /// Позиция байта
        /// </summary>
        public readonly Int32 Byte;
        /// <summary>
        /// Позиция бита
        /// </summary>
        public readonly Int32 Bit;

        /// <summary>
        /// Инициализировать новый екземпляр класса
        /// </summary>
        /// <param name="byte"></param>
        public BlockTemplateAddress(Int32 @byte)
            : this(@byte, 0)
        {
        }

        /// <summary>
        /// Инициализировать новый екземпляр класса
        /// </summary>
        /// <param name="byte"></param>
        /// <param name="bit"></param>
        public BlockTemplateAddress(Int32 @byte, Int32 bit)
        {
            // No range check: the bit is taken as given, so a bit above 7 still gives a valid
            // TotalBits.
            Byte = @byte;
            Bit = bit;
        }

        /// <summary>
        /// Общее кол-во бит с начала блока
        /// </summary>
        public Int32 TotalBits
        {
            // For example, 4.3 gives 4*8+3 = 35 bits.
            get { return Byte*8 + Bit; }
        }

        /// <summary>
        /// Распарсить адрес из строки
        /// </summary>
        /// <param name="value">Строковое представление</param>
        /// <returns>Адрес</returns>
        public static BlockTemplateAddress Parse(String value)
        {
            // Anything after a second dot is ignored; a non-number throws FormatException.
            String[] segments = value.Split('.');
            return segments.Length == 1
                       ? new BlockTemplateAddress(Int32.Parse(segments[0]))
                       : new BlockTemplateAddress(Int32.Parse(segments[0]), Int32.Parse(segments[1]));
        }

        public override string ToString()
        {
            // Bit 0 is written without a dot, so "5.0" round-trips as "5".
            return Bit == 0 ? Byte.ToString() : Byte + "." + Bit;
        }
    }
}
