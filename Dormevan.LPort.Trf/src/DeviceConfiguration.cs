/*
 * Holds one device configuration: template and item tables, item order, device and configuration
 * ids, and a server-side timestamp. These are either parsed from two byte buffers or taken
 * ready-made. Two derived values are computed on first access and cached in fields. HdaAdviseShift
 * comes from a ratio of two properties on items of particular templates. DeviceStructure is a tree
 * of devices with versions and serial numbers, walked from the item hierarchy that
 * LPortTrfConfigTreeGenerator returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Конфигурация прибора
    /// </summary>
    public class DeviceConfiguration
    {
        /// <summary>
        /// Шаблоны
        /// </summary>
        public readonly TDeviceExc Templates;

        /// <summary>
        /// Существующие элементы
        /// </summary>
        public readonly TItemsExc Items;

        /// <summary>
        /// Упорядоченный список идентификаторов элементов 
        /// (конфигурация при заполнении считываются отсортированными по имени)
        /// </summary>
        public readonly Int32[] ItemOrder;

        /// <summary>
        /// Идентификатор прибора
        /// </summary>
        public readonly Int32 DeviceId;

        /// <summary>
        /// Идентификатор конфигурации
        /// </summary>
        public readonly Int32 ConfigId;

        /// <summary>
        /// Время создания группы на сервере
        /// </summary>
        /// <remarks>
        /// Устанавливается при создании группы на сервере
        /// (независимо от времени получения самой группы)
        /// (не является атрибутом прибора/конфигурации)
        /// </remarks>
        public readonly DateTime TimeStamp;

        /// <summary>
        /// Инициализировать новый экземпляр класса
        /// </summary>
        /// <param name="templatesBuffer"></param>
        /// <param name="itemsBuffer"></param>
        /// <param name="itemOrder"></param>
        /// <param name="deviceId"></param>
        /// <param name="configId"></param>
        /// <param name="timeStamp"></param>
        public DeviceConfiguration(
            Byte[] templatesBuffer,
            Byte[] itemsBuffer,
            Int32[] itemOrder,
            Int32 deviceId,
            Int32 configId,
            DateTime timeStamp)
        {
            ItemOrder = itemOrder;
            DeviceId = deviceId;
            ConfigId = configId;
            TimeStamp = timeStamp;
            // The items buffer is read twice. First LightRead runs, and its non-null result only
            // sets isAdviseData, which selects how the templates buffer is read. Then the items
            // are read fully with the parsed templates passed in ReadItemState, so templates must
            // be read before items. Each read wraps the buffer in a new MemoryStream and so starts
            // at offset 0.
            TItemsExc tempItems = TItemsExc.LightRead(new BinaryReader(new MemoryStream(itemsBuffer)));
            Boolean isAdviseData = tempItems != null;
            TDeviceExc templates = TDeviceExc.Read(new BinaryReader(new MemoryStream(templatesBuffer)), isAdviseData);
            TItemsExc items = TItemsExc.Read(new BinaryReader(new MemoryStream(itemsBuffer)), new ReadItemState(templates));
            // Templates and Items are assigned only after all reads finish; an exception from any
            // reader propagates out of the constructor.
            Templates = templates;
            Items = items;
        }

        /// <summary>
        /// Инициализировать новый экземпляр класса
        /// </summary>
        /// <param name="templates"></param>
        /// <param name="items"></param>
        /// <param name="itemOrder"></param>
        /// <param name="deviceId"></param>
        /// <param name="configId"></param>
        /// <param name="timeStamp"></param>
        public DeviceConfiguration(
            TDeviceExc templates,
            TItemsExc items,
            Int32[] itemOrder,
            Int32 deviceId,
            Int32 configId,
            DateTime timeStamp)
        {
            // Stores the given objects as they are, without reading or checking them.
            Templates = templates;
            Items = items;
            ItemOrder = itemOrder;
            DeviceId = deviceId;
            ConfigId = configId;
            TimeStamp = timeStamp;
        }

        private TimeSpan? _HdaAdviseShift;

        /// <summary>
        /// A separate flag is needed because null is a valid computed result meaning no shift.
        /// Testing _HdaAdviseShift for null alone would rerun the scan on every access for such
        /// devices.
        /// </summary>
        private Boolean isHdaAdviseShiftCalculated = false;

        /// <summary>
        /// Смещение данных HDA UA-сервера относительно данных собственного сервера (TRF)
        /// </summary>
        public TimeSpan? HdaAdviseShift
        {
            get
            {
                if (!isHdaAdviseShiftCalculated)
                {
                    _HdaAdviseShift = CalculateHdaAdviseShift();
                    isHdaAdviseShiftCalculated = true;
                }
                return _HdaAdviseShift;
            }
        }

        /// <summary>
        /// Considers only items with TemplateId 1005 or 1016 and divides property 5404 by property
        /// 310 for each. Items are skipped when either conversion yields null or the divisor is
        /// zero. The largest ratio wins and is read as hours: values 12 and 4 give 3.0, i.e. a
        /// three-hour shift.
        /// </summary>
        public TimeSpan? CalculateHdaAdviseShift()
        {
            Double? shift = null;
            TItemsExc.Item useItem = null;
            foreach (TItemsExc.Item item in Items.Items)
            {
                if (item.TemplateId != 1005 && item.TemplateId != 1016)
                {
                    continue;
                }
                Double? propWorkTime = item.FindPropertyValue(5404).ToDouble();
                Double? propTimeArch = item.FindPropertyValue(310).ToDouble();
                if (propTimeArch == null || propWorkTime == null || propTimeArch == 0.0)
                {
                    continue;
                }
                var currentShift = ((double)propWorkTime / (double)propTimeArch);
                // On a tie the earlier item is kept, since only a strictly greater ratio replaces
                // the current one; useItem tracks the winner for the error message.
                if (shift != null && !(currentShift > shift))
                {
                    continue;
                }
                shift = currentShift;
                useItem = item;
            }

            if (shift != null)
            {
                try
                {
                    // TimeSpan.FromHours throws for a ratio beyond the TimeSpan range. The failure
                    // is logged with the shift, the winning item and DeviceId/ConfigId, and the
                    // method then returns null.
                    return TimeSpan.FromHours(shift.Value);
                }
                catch (Exception e)
                {
                    TraceHlp2.WriteException(new Exception(
                        $"Shift: {shift}, Item: '{useItem.Name}'({useItem.Id}), Device: {DeviceId}/{ConfigId}", e));
                }
            }
            // Null is also returned when no item qualifies.
            return null;
        }

        private DeviceStructure _DeviceStructure;

        /// <summary>
        /// Структура устройства
        /// </summary>
        public DeviceStructure DeviceStructure
        {
            get
            {
                // Built once. The item tree is generated and walked from the root, and the root's
                // SerialNumber is then overwritten with DeviceId/ConfigId, e.g. "12/3". This
                // replaces any serial number read from the root's system-parameter item.
                if (_DeviceStructure == null)
                {
                    Dictionary<Int32, List<TItemsExc.Item>> tree = LPortTrfConfigTreeGenerator.GenerateItemTree(this);
                    DeviceStructure deviceStructure = GetDeviceStructureRecursive(null, tree);
                    deviceStructure.SerialNumber = String.Format("{0}/{1}", DeviceId, ConfigId);

                    _DeviceStructure = deviceStructure;
                }
                return _DeviceStructure;
            }
        }

        private static DeviceStructure GetDeviceStructureRecursive(TItemsExc.Item item, Dictionary<Int32, List<TItemsExc.Item>> tree)
        {
            // The root call passes null and looks up its children under key -1.
            Int32 key = item != null ? item.Id : -1;
            IList<TItemsExc.Item> children = LPortTrfConfigTreeGenerator.GetItemChildren(tree, key);
            // The processed key is removed from the shared dictionary, so the walk consumes the
            // tree it is given.
            tree.Remove(key);

            // "Системные параметры"
            var deviceStructure = new DeviceStructure();
            // The system-parameter child is found by either of two name fragments, matched as they
            // stand. When present, it supplies this node's Version and SerialNumber.
            TItemsExc.Item systemParams = children.Find(child => child.Name.Contains("Паpаметpы систем") || child.Name.Contains("Системные параметры"));
            if (systemParams != null)
            {
                deviceStructure.Version = GetDeviceVersion(systemParams);
                deviceStructure.SerialNumber = GetDeviceSerialNumber(systemParams);
            }

            var subDevices = new List<DeviceStructure>();
            foreach (TItemsExc.Item child in children)
            {
                // Children with TemplateId 28 become nested devices, built by the same recursion.
                if (child.TemplateId == 28)
                {
                    subDevices.Add(GetDeviceStructureRecursive(child, tree));
                }
            }

            // "Теплосчетчики"
            TItemsExc.Item heatCounters = children.Find(child => child.Name.Contains("Теплосчетчики"));
            // Heat counters are the children of the child whose name contains "Теплосчетчики".
            // Each becomes a flat sub-device with class "Теплосчетчик", its own name, version and
            // serial, except one named "Sтс". They follow the template-28 sub-devices in
            // SubDevices.
            IList<TItemsExc.Item> grandChildren = heatCounters != null ? LPortTrfConfigTreeGenerator.GetItemChildren(tree, heatCounters.Id) : null;
            if (grandChildren != null)
            {
                foreach (TItemsExc.Item grandChild in grandChildren)
                {
                    // "Sтс"
                    if (grandChild.Name == "Sтс")
                    {
                        continue;
                    }
                    var subDevice = new DeviceStructure();
                    subDevice.DeviceClass = "Теплосчетчик";
                    subDevice.DeviceName = grandChild.Name;
                    subDevice.Version = GetDeviceVersion(grandChild);
                    subDevice.SerialNumber = GetDeviceSerialNumber(grandChild);

                    subDevices.Add(subDevice);
                }
            }

            // Класс устройства
            deviceStructure.DeviceClass = GetDeviceClass(item, systemParams, children, grandChildren);
            deviceStructure.SubDevices = subDevices.ToArray();

            return deviceStructure;
        }

        /// <summary>
        /// Checks run in a fixed priority and the first match wins. First comes a system-parameter
        /// item using template "opcitem". Then, per child in order, TemplateId 4 to 14 or 24 to 26.
        /// Then an item name containing "Объект 2", then any child with TemplateId 18, then a heat
        /// counter whose name contains "KM-5"; otherwise the result is null. A node with children
        /// of template 18 and then 6 is "Мастер", because the range loop covers all children before
        /// template 18 is tried.
        /// </summary>
        private static String GetDeviceClass(TItemsExc.Item item, TItemsExc.Item systemParams, IEnumerable<TItemsExc.Item> children, IList<TItemsExc.Item> heatCounters)
        {
            if (systemParams != null && systemParams.Template.Name == "opcitem")
            {
                return "Элтеко";
            }
            foreach (TItemsExc.Item child in children)
            {
                if (child.TemplateId >= 4 && child.TemplateId <= 14)
                {
                    return "Мастер";
                }
                if (child.TemplateId == 24 || child.TemplateId == 26 || child.TemplateId == 25)
                {
                    return "Практика";
                }
            }
            if (item != null && item.Name.Contains("Объект 2"))
            {
                return "БАД";
            }
            foreach (TItemsExc.Item child in children)
            {
                if (child.TemplateId == 18)
                {
                    return "Трансформер";
                }
            }
            if (heatCounters != null)
            {
                foreach (TItemsExc.Item heatCounter in heatCounters)
                {
                    if (heatCounter.Name.Contains("KM-5"))
                    {
                        return "Z-port";
                    }
                }
            }
            return null;
        }

        private static String GetDeviceVersion(TItemsExc.Item item)
        {
            // Only a string value is returned; a value of any other type, or a null result, gives
            // null.
            return item.FindPropertyValue(6002) as String;
        }

        private static String GetDeviceSerialNumber(TItemsExc.Item item)
        {
            // Unlike the version, any non-null value is accepted and turned into text with
            // ToString.
            Object serialNumber = item.FindPropertyValue(6001);
            return serialNumber != null ? serialNumber.ToString() : null;
        }
    }

    /// <summary>
    /// Структура устройства
    /// </summary>
    public class DeviceStructure
    {
        /// <summary>
        /// Класс устройства
        /// </summary>
        public String DeviceClass;
        /// <summary>
        /// Имя устройства
        /// </summary>
        public String DeviceName;
        /// <summary>
        /// Версия устройства
        /// </summary>
        public String Version;
        /// <summary>
        /// Серийный номер устройства
        /// </summary>
        public String SerialNumber;
        /// <summary>
        /// Вложенные устройства
        /// </summary>
        private DeviceStructure[] _SubDevices;

        /// <summary>
        /// Serialized as repeated SubDevice elements; the getter returns an empty array rather than
        /// null.
        /// </summary>
        [XmlElement("SubDevice")]
        public DeviceStructure[] SubDevices
        {
            get
            {
                if (_SubDevices == null)
                {
                    _SubDevices = Array<DeviceStructure>.Empty;
                }
                return _SubDevices;
            }
            set { _SubDevices = value; }
        }
    }
}
