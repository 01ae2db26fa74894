/*
 * Describes one field inside a template block: its name, bit-addressable position and size, value
 * type and optional state names. The struct and enum values are serialized through string proxy
 * properties, because the typed fields are marked XmlIgnore.
 */
using System;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Дескриптор параметра в описываемый шаблоном блоке
    /// </summary>
    public class BlockTemplateItemStorage
    {
        /// <summary>
        /// Наименование
        /// </summary>
        [XmlAttribute("name")]
        public String Name;

        /// <summary>
        /// Адрес
        /// </summary>
        [XmlIgnore]
        public BlockTemplateAddress Address;

        /// <summary>
        /// Размер параметра
        /// </summary>
        [XmlIgnore]
        public BlockTemplateAddress Size;

        /// <summary>
        /// Serialized as "byte" or "byte.bit" through BlockTemplateAddress: "4.3" reads as byte 4,
        /// bit 3, and "4" as byte 4, bit 0. A non-numeric part makes Int32.Parse throw during
        /// deserialization.
        /// </summary>
        [XmlElement("Address")]
        public String Address_ForXml
        {
            get { return Address.ToString(); }
            set { Address = BlockTemplateAddress.Parse(value); }
        }

        /// <summary>
        /// Size uses the same "byte" or "byte.bit" text form as Address.
        /// </summary>
        [XmlElement("Size")]
        public String Size_ForXml
        {
            get { return Size.ToString(); }
            set { Size = BlockTemplateAddress.Parse(value); }
        }

        /// <summary>
        /// Единица измерения
        /// </summary>
        public String MeasuringUnit;

        /// <summary>
        /// Тип значения
        /// </summary>
        [XmlIgnore]
        public BlockTemplateValueType ValueType;

        [XmlElement("ValueType")]
        public String ValueType_ForXml
        {
            // Written in lower case, e.g. "tdatetime", while reading ignores case, so either
            // spelling round-trips. An unknown name makes Enum.Parse throw ArgumentException.
            get { return ValueType.ToString().ToLowerInvariant(); }
            set { ValueType = (BlockTemplateValueType) Enum.Parse(typeof (BlockTemplateValueType), value, true); }
        }

        private String[] _States;

        /// <summary>
        /// Состояния (для состояний)
        /// </summary>
        [XmlElement("State")]
        public String[] States
        {
            // An item without State elements reports an empty array rather than null.
            get
            {
                if (_States == null)
                {
                    _States = Array<String>.Empty;
                }
                return _States;
            }
            set { _States = value; }
        }
    }
}
