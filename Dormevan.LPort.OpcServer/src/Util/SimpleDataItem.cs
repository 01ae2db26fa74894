/*
 * Exposes one value as an OPC data item by calling a getter on the data source passed in, and
 * reports its properties. Properties always start with the data type of TValue; the first
 * constructor appends a fixed list once, while the second asks propertiesGetter on every
 * GetProperties call.
 */
using System;
using System.Linq;
using TorteBex.Library;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer.Util
{
    class SimpleDataItem<TDataSource, TValue> : IDataItem
    {
        private Getter<TValue, TDataSource> currentValueGetter;
        private Getter<ItemProperty[], TDataSource> propertiesGetter;

        private string _name;
        private ItemProperty[] _properties;

        public SimpleDataItem(string name, Getter<TValue, TDataSource> currentValueGetter, params ItemProperty[] properties)
        {
            Name = name;

            this._properties = GetStandardProperties().Concat(properties).ToArray();
            this.currentValueGetter = currentValueGetter;
            this.propertiesGetter = null;
        }

        public SimpleDataItem(string name, Getter<TValue, TDataSource> currentValueGetter, Getter<ItemProperty[], TDataSource> propertiesGetter)
        {
            Name = name;

            this._properties = GetStandardProperties();
            this.currentValueGetter = currentValueGetter;
            this.propertiesGetter = propertiesGetter;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public ItemProperty[] GetProperties(object dataSource)
        {
            if (_properties == null)
                _properties = GetStandardProperties();

            ItemProperty[] properties = _properties;
            if (propertiesGetter != null)
            {
                // Exceptions from propertiesGetter or from this cast are not caught here.
                properties = properties.Concat(propertiesGetter((TDataSource)dataSource)).ToArray();
            }
            return properties;
        }

        private static ItemProperty[] GetStandardProperties()
        {
            return new [] {OpcProperties.DataType(typeof(TValue))};
        }

        public OpcValue GetCurrentValue(object dataSource, DateTime currentTime)
        {
            try
            {
                // The cast sits inside the try, so a data source of the wrong type also ends as a
                // Bad value.
                var value = currentValueGetter((TDataSource)dataSource);
                return new OpcValue(currentTime, value, OpcQuality.Good);
            }
            catch (Exception err)
            {
                TraceHlp.WriteException(err);
                // Failures are traced and reported as a null value with Bad quality, stamped with
                // the requested time, instead of being thrown.
                return new OpcValue(currentTime, null, OpcQuality.Bad);
            }
        }
    }
}
