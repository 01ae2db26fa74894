using System;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Описание агрегата
    /// </summary>
    public class AggregateDescription
    {
        /// <summary>
        /// Идентификатор агрегата
        /// </summary>
        public readonly Aggregate Id;
        /// <summary>
        /// Наименование
        /// </summary>
        public readonly String Name;
        /// <summary>
        /// Единица измерения
        /// </summary>
        public readonly String MeasuringUnit;
        /// <summary>
        /// Описание
        /// </summary>
        public readonly String Description;

        /// <summary>
        /// Parameterless constructor leaving every field null or default; the readonly fields
        /// cannot be set afterwards.
        /// </summary>
        public AggregateDescription()
        {
        }

        /// <summary>
        /// Инициализировать новый экземпляр класса 
        /// </summary>
        /// <param name="id">Идентификатор</param>
        /// <param name="name">Наименование</param>
        /// <param name="measuringUnit">Единица измерения</param>
        /// <param name="desc">Описание</param>
        public AggregateDescription(Aggregate id, String name, String measuringUnit, String desc)
        {
            // Name and measuring unit may be null, as for DurationGood; MeasuringUnit "{0}" is a
            // placeholder for the item's own unit.
            Id = id;
            Name = name;
            MeasuringUnit = measuringUnit;
            Description = desc;
        }
    }
}
