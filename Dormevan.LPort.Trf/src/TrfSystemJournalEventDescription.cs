using System;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Описание системного события журнала
    /// </summary>
    public class TrfSystemJournalEventDescription
    {
        /// <summary>
        /// Идентификатор события
        /// </summary>
        public readonly TrfSystemJournalEvent Id;

        /// <summary>
        /// Наименование события
        /// </summary>
        public readonly String Name;

        /// <summary>
        /// Описания полей данных по строке журнала
        /// </summary>
        public readonly BlockTemplateItemStorage[] DataItemDescriptions;

        /// <summary>
        /// Инициализировать новый экземпляр класса 
        /// </summary>
        /// <param name="id">Идентификатор</param>
        /// <param name="name">Наименование</param>
        /// <param name="dataItemDescriptions">Описания полей данных по строке журнала</param>
        public TrfSystemJournalEventDescription(TrfSystemJournalEvent id, String name, params BlockTemplateItemStorage[] dataItemDescriptions)
        {
            // The params array is stored as given, so an event with no fields, such as
            // DeviceConfigChange, gets an empty array, not null.
            Id = id;
            Name = name;
            // Field Address/Size values are byte offsets into the event's data; a Size of 0 marks
            // a field that runs to the end, as with "Данные".
            DataItemDescriptions = dataItemDescriptions;
        }
    }
}
