using System;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer.Util
{
    /// <summary>
    /// Элемент данных, значение и свойства которого вычисляются сервером по источнику (прибору).
    /// </summary>
    public interface IDataItem
    {
        string Name { get; }
        /// <summary>
        /// dataSource is untyped; each implementation decides which source objects it accepts.
        /// </summary>
        ItemProperty[] GetProperties(object dataSource);
        OpcValue GetCurrentValue(object dataSource, DateTime currentTime);
    }
}
