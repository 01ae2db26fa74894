using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Блочный шаблон
    /// </summary>
    public class BlockTemplateStorage
    {
        /// <summary>
        /// Наименование
        /// </summary>
        [XmlAttribute("name")]
        public String Name;

        /// <summary>
        /// Null until set by the serializer; the getter replaces null with a shared empty array.
        /// </summary>
        private BlockTemplateItemStorage[] _Items;

        /// <summary>
        /// Размер того, что описывает шаблон
        /// </summary>
        [XmlAttribute("size")]
        public Int32 Size;

        /// <summary>
        /// Дескремпторы парамеров описанных шаблоном
        /// </summary>
        [XmlElement("Item")]
        public BlockTemplateItemStorage[] Items
        {
            get
            {
                if (_Items == null)
                {
                    _Items = Array<BlockTemplateItemStorage>.Empty;
                }
                return _Items;
            }
            set { _Items = value; }
        }

        /// <summary>
        /// Built on first lookup and never rebuilt, so later changes to Items are not seen;
        /// duplicate or null item names make ToDictionary throw.
        /// </summary>
        private Dictionary<String, BlockTemplateItemStorage> itemByNameIndex;

        /// <summary>
        /// Найти параметр по наименованию
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public BlockTemplateItemStorage FindItemByName(String name)
        {
            if (itemByNameIndex == null)
            {
                itemByNameIndex = Items.ToDictionary(item => item.Name);
            }
            // Returns null when the name is absent, not an exception.
            return !itemByNameIndex.ContainsKey(name) ? null : itemByNameIndex[name];
        }
    }
}
