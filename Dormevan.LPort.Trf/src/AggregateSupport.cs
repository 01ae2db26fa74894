/*
 * Builds the static catalogue of aggregate types and of system journal events, and answers lookups
 * into them. GetAggregateDescriptions assembles the aggregate list once, during type
 * initialization. Two dictionaries index that list by Aggregate id and by display name, and
 * further arrays are derived from it: one for the old archive format, and one for journal
 * aggregates, filtered through IsJournalAggregate. System journal events are described the same
 * way: each event lists BlockTemplateItemStorage fields giving the byte offset, size and value
 * type inside a journal row, and the events are indexed by event id. Static field initializers run
 * in textual order, so each source array must stay declared above the dictionaries and arrays
 * built from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Поддержка типов агрегации
    /// </summary>
    public static class AggregateSupport
    {
        /// <summary>
        /// Состояния для единиц измерения
        /// </summary>
        public static readonly string[] StatesForEuTypeReal =
            {
                "Ниже нижнего достоверного", "Ниже нижнего аварийного",
                "Ниже нижнего технологического", "Норма", "Выше верхнего технологического",
                "Выше верхнего аварийного", "Выше верхнего достоверного"
            };

        /// <summary>
        /// Описание агрегатов
        /// </summary>
        public static readonly AggregateDescription[] AggregateDescriptions = GetAggregateDescriptions();

        /// <summary>
        /// Keyed by Id with Enumerable.ToDictionary, which throws on a repeated key. Every
        /// Aggregate in the catalogue, including the 48 generated from the three base values, must
        /// therefore be distinct. Otherwise the type initializer fails and every later use of
        /// AggregateSupport throws TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<Aggregate, AggregateDescription> aggregateDescriptionsCache =
            AggregateDescriptions.ToDictionary(desc => desc.Id);

        /// <summary>
        /// Keyed by Name with the default ordinal string comparer, so lookups are exact and
        /// case-sensitive. Names must be unique and non-null for the same reason as in the id
        /// index. Entries appended only to OldAggregateDescriptions, such as DurationGood with its
        /// null name, are outside both indexes.
        /// </summary>
        private static readonly Dictionary<string, AggregateDescription> aggregateDescriptionsByName =
            AggregateDescriptions.ToDictionary(desc => desc.Name);

        /// <summary>
        /// Описание агрегатов, поддерживаемых для архива со старым форматом
        /// </summary>
        public static readonly AggregateDescription[] OldAggregateDescriptions = AggregateDescriptions
            .Concat(
                new[]
{
    new AggregateDescription(Aggregate.DurationGood, null, null, null),
}).ToArray();

        /// <summary>
        /// Описание агрегатов журнальных типов
        /// </summary>
        public static readonly AggregateDescription[] JournalAggregateDescriptions =
            AggregateDescriptions
                .Where(aggregate => IsJournalAggregate(aggregate.Id))
                .ToArray();

        /// <summary>
        /// Суммарное время нахождения в состоянии в секундах нарастающим итогом за все время работы прибора
        /// </summary>
        private const string cumulativeTimeInStateDescriptionFormat =
            "Суммарное время нахождения в состоянии '{0}' в секундах нарастающим итогом за все время работы прибора";

        /// <summary>
        /// Максимальное количество состояний для перечислимого типа
        /// </summary>
        public const Int32 MaximumEnumerationStates = 16;

        /// <summary>
        /// Единица измерения <see cref="AggregateDescription"/>
        /// </summary>
        public const String ItemMeasuringUnit = "{0}";

        /// <summary>
        /// Produces 69 descriptions: 21 fixed entries followed by three blocks of
        /// MaximumEnumerationStates (16) generated entries. It runs from a field initializer, so it
        /// can rely only on static fields initialized before AggregateDescriptions, such as
        /// StatesForEuTypeReal, and on constants, which need no initialization.
        /// </summary>
        private static AggregateDescription[] GetAggregateDescriptions()
        {
            // Units follow one scheme. Values in the item's own unit carry the ItemMeasuringUnit
            // placeholder, a format string with a single {0} slot; counts use "шт", durations use
            // "сек", and null means no unit. The seven time-in-state entries take their text from
            // StatesForEuTypeReal by position: index 0 goes with
            // CustomFunctionForEuTypeReal_TimeInStateGood and index 6 with
            // CustomFunctionForEuTypeReal_TimeInStateGoodHigh. Reordering either side breaks that
            // pairing.
            var descs = new List<AggregateDescription>
                          {
                              new AggregateDescription(Aggregate.NoAggregate, "Журнал", null,
                                                       "Журнал переключения состояний"),
                              new AggregateDescription(Aggregate.Total, "Итог", null,
                                                       "Суммарное значение за прошедший интервал времени"),
                              new AggregateDescription(Aggregate.Average, "Среднее", ItemMeasuringUnit,
                                                       "Среднее значение за прошедший интервал времени"),
                              new AggregateDescription(Aggregate.Count, "Количество", "шт",
                                                       "Количество точек измерения в прошедшем интервале времени"),
                              new AggregateDescription(Aggregate.Maximum, "Максимум", ItemMeasuringUnit,
                                                       "Максимальное значение за прошедший интервал времени"),
                              new AggregateDescription(Aggregate.Minimum, "Минимум", ItemMeasuringUnit,
                                                       "Минимальное значение за прошедший интервал времени"),
                              new AggregateDescription(Aggregate.MaximumActualTime, "Время максимума", null,
                                                       "Отметка времени, соответствующая появлению максимального значения в прошедшем интервале времени"),
                              new AggregateDescription(Aggregate.MinimumActualTime, "Время минимума", null,
                                                       "Отметка времени, соответствующая появлению минимального значения в прошедшем интервале времени"),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateGood,
                                                       "Время ниж. дост.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[0])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateAlmBad,
                                                       "Время ниж. авар.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[1])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateLimBadLow,
                                                       "Время ниж. тех.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[2])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateNormal,
                                                       "Время норма++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[3])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateLimBadHigh,
                                                       "Время верх. тех.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[4])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateAlmHigh,
                                                       "Время верх. авар.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[5])),
                              new AggregateDescription(Aggregate.CustomFunctionForEuTypeReal_TimeInStateGoodHigh,
                                                       "Время верх. дост.++", "сек",
                                                       String.Format(cumulativeTimeInStateDescriptionFormat,
                                                                     StatesForEuTypeReal[6])),
                              new AggregateDescription(Aggregate.CumulativeTotal, "Нарастающий итог", null,
                                                       "Суммарное значение нарастающим итогом за все время работы прибора"),
                              new AggregateDescription(Aggregate.JournalTransitionStates, "Журнал состояний", null,
                                                       "Журнал переходов в состояние нахождения значения в рамках определенного диапазона"),
                              new AggregateDescription(Aggregate.JournalTransitionStatesValue,
                                                       "Журнал приведенный к границам", ItemMeasuringUnit,
                                                       "Журнал переходов в состояние нахождения значения в рамках определенного диапазона выраженный в срединных значениях диапазонов"),
                              new AggregateDescription(Aggregate.JournalFiscal, "Фискальный журнал", null,
                                                       "Журнал регистрирующий сбойные ситуации в приборе и факты вмешательства в его работу"),
                              new AggregateDescription(Aggregate.JournalFiscalCode, "Фискальный журнал с кодами", null,
                                                       "Журнал регистрирующий сбойные ситуации в приборе и факты вмешательства в его работу"),
                              new AggregateDescription(Aggregate.JournalFiscalCodeValue,
                                                       "Фискальный журнал с доп. данными", null,
                                                       "Журнал регистрирующий сбойные ситуации в приборе и факты вмешательства в его работу")
                          };
            // CumulativeTimeInStateBase + i is an Aggregate value even where no named member
            // exists, so i from 0 to 15 yields ids CumulativeTimeInStateBase through
            // CumulativeTimeInStateBase + 15. For i = 3 the name is "Нарастающее время в состоянии
            // 3", and the shared cumulative format puts the bare number 3 where the real-type
            // entries put a state name.
            for (int i = 0; i < MaximumEnumerationStates; i++)
            {
                descs.Add(new AggregateDescription(Aggregate.CumulativeTimeInStateBase + i,
                                                   String.Format("Нарастающее время в состоянии {0}", i),
                                                   "сек",
                                                   String.Format(cumulativeTimeInStateDescriptionFormat, i)));
            }
            // Second block: per-interval time in state, with ids TimeInStateBase + 0..15. It has
            // its own description format, which speaks of the past interval rather than the whole
            // device lifetime; the unit is again seconds.
            for (int i = 0; i < MaximumEnumerationStates; i++)
            {
                descs.Add(new AggregateDescription(Aggregate.TimeInStateBase + i, String.Format("Время в состоянии {0}", i),
                                                   "сек",
                                                   String.Format("Суммарное время нахождения в состоянии '{0}' в секундах за прошедший интервал времени",
                                                                 i)));
            }
            // Third block: cumulative counts of entries into a state, with ids
            // CumulativeCountInStateBase + 0..15, counted in "шт". The three base ranges must not
            // overlap each other or the fixed ids, otherwise the id index rejects the duplicate.
            for (int i = 0; i < MaximumEnumerationStates; i++)
            {
                descs.Add(new AggregateDescription(Aggregate.CumulativeCountInStateBase + i,
                                                   String.Format("Нарастающее количество в состоянии {0}", i),
                                                   "шт",
                                                   String.Format("Суммарное количество вхождений в состояние '{0}' за все время работы прибора",
                                                                 i)));
            }
            // The array keeps this order: fixed entries first, then the three generated blocks.
            // OldAggregateDescriptions and JournalAggregateDescriptions inherit it, since Concat
            // and Where preserve sequence order.
            return descs.ToArray();
        }

        /// <summary>
        /// Получить наименование для агрегата
        /// </summary>
        /// <param name="aggregateId">Тип агрегата</param>
        /// <returns>Наименование типа</returns>
        public static String GetAggregateName(Aggregate aggregateId)
        {
            // Falls back to the enum's own text when the id lookup yields null. A named member
            // gives its identifier, e.g. "DurationGood", which is absent from the id index. A
            // value without a named member gives its number as a decimal string.
            AggregateDescription desc = FindAggregateDescription(aggregateId);
            return (desc != null)
                           ? desc.Name
                           : aggregateId.ToString();
        }

        /// <summary>
        /// Найти описание агрегата по его идентификатору
        /// </summary>
        /// <param name="aggregateId">Идентификатор агрегата</param>
        /// <returns>Описание агрегата</returns>
        public static AggregateDescription FindAggregateDescription(Aggregate aggregateId)
        {
            // Looks only in the main catalogue index, so entries added solely to
            // OldAggregateDescriptions are not found here.
            return aggregateDescriptionsCache.FindObject(aggregateId);
        }

        /// <summary>
        /// Найти описание агрегата по его наименованию
        /// </summary>
        /// <param name="name">Наименовние агрегата</param>
        /// <returns>Описание агрегата</returns>
        public static AggregateDescription FindAggregateDescriptionByName(String name)
        {
            // Matches the Russian display name exactly: "Среднее" finds the Average entry, but a
            // different case or extra whitespace does not match.
            return aggregateDescriptionsByName.FindObject(name);
        }

        /// <summary>
        /// Определить является ли агрегат журнальным
        /// </summary>
        /// <param name="aggregateId">Идентификатор агрегата</param>
        /// <returns></returns>
        public static Boolean IsJournalAggregate(Aggregate aggregateId)
        {
            // Six ids count as journal aggregates: NoAggregate, which the catalogue labels as the
            // switching journal, and the five Journal* ids. The same test filters
            // JournalAggregateDescriptions, so adding a case here also adds the matching catalogue
            // entry there.
            switch (aggregateId)
            {
                case Aggregate.NoAggregate:
                case Aggregate.JournalTransitionStates:
                case Aggregate.JournalTransitionStatesValue:
                case Aggregate.JournalFiscal:
                case Aggregate.JournalFiscalCode:
                case Aggregate.JournalFiscalCodeValue:
                    return true;
            }
            // Every other id is non-journal, including all generated time and count ids.
            return false;
        }

        /// <summary>
        /// Описания системных событий
        /// </summary>
        public static readonly TrfSystemJournalEventDescription[] TrfSystemJournalEventDescriptions =
            new []
            { 
                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.EventOnOff, "Включение прибора",
                    new BlockTemplateItemStorage
                    {
                        Name = "Последнее известное время работы прибора",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(4),
                        ValueType = BlockTemplateValueType.TDateTime,
                    },
                    new BlockTemplateItemStorage
                    {
                        Name = "Код ошибки",
                        Address = new BlockTemplateAddress(4),
                        Size = new BlockTemplateAddress(2),
                        ValueType = BlockTemplateValueType.UInt,
                    },
                    new BlockTemplateItemStorage
                    {
                        Name = "Режим включения",
                        Address = new BlockTemplateAddress(6),
                        Size = new BlockTemplateAddress(1),
                        ValueType = BlockTemplateValueType.UInt,
                        States = new String[]
                            {
                                "Конфигурирование",
                                "Поверка",
                                "Настройка",
                                "Счет/Нормальная работа"
                            }
                    }),

                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.PropertyChange, "Изменение свойства",
                    new BlockTemplateItemStorage
                    {
                        Name = "ItemId",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(2),
                        ValueType = BlockTemplateValueType.UInt,
                    },
                    new BlockTemplateItemStorage
                    {
                        Name = "PropertyId",
                        Address = new BlockTemplateAddress(2),
                        Size = new BlockTemplateAddress(2),
                        ValueType = BlockTemplateValueType.UInt,
                    },
                    new BlockTemplateItemStorage
                    {
                        Name = TrfSystemJournal_PropertyChange_PropertyValue_Name,
                        Address = new BlockTemplateAddress(4),
                        Size = new BlockTemplateAddress(1),
                        ValueType = BlockTemplateValueType.UInt,
                    }),

                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.ArchiveError, "Ошибка архива",
                    new BlockTemplateItemStorage
                    {
                        Name = "Ожидаемое время закрытия строки",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(4),
                        ValueType = BlockTemplateValueType.TDateTime,
                    }),
                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.SystemTimeChange, "Изменение системного времени",
                    new BlockTemplateItemStorage
                    {
                        Name = "Время устанавливаемое в приборе",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(4),
                        ValueType = BlockTemplateValueType.TDateTime,
                    }),
                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.DeviceConfigChange, "Замена конфигурации прибора"),
                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.FileSystemError, "Ошибка файловой системы",
                    new BlockTemplateItemStorage
                    {
                        Name = "Код возврата CheckDisk",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(1),
                        ValueType = BlockTemplateValueType.UInt,
                    }),
                new TrfSystemJournalEventDescription(TrfSystemJournalEvent.Event, "Событие",
                    new BlockTemplateItemStorage
                    {
                        Name = "Код",
                        Address = new BlockTemplateAddress(0),
                        Size = new BlockTemplateAddress(1),
                        ValueType = BlockTemplateValueType.UInt,
                        States = new String[]
                            {
                                "Чтение текущего времени",
                                "Чтение времени включения/выключения прибора",
                                "Чтение времени коррекции часов прибора",
                                "Чтение времени включения/выключения фазы 1 прибора",
                                "Чтение времени включения/выключения фазы 2 прибора",
                                "Чтение времени включения/выключения фазы 3 прибора",
                                "Чтение времени начала/окончания превышения лимита мощности прибора",
                                "Чтение времени коррекции тарифного расписания",
                                "Чтение времени коррекции расписания праздничных дней",
                                "Чтение времени сброса регистров накопленной энергии",
                                "Чтение времени инициализации массива средних мощностей",
                                "Чтение времени превышения лимита энергии по тарифу 1",
                                "Чтение времени превышения лимита энергии по тарифу 2",
                                "Чтение времени превышения лимита энергии по тарифу 3",
                                "Чтение времени превышения лимита энергии по тарифу 4",
                                "Чтение времени коррекции параметров контроля за превышением лимита мощности",
                                "Чтение времени коррекции параметров контроля за превышением лимита энергии",
                                "Чтение времени коррекции параметров учета технических потерь",
                                "Чтение времени вскрытия/закрытия прибора",
                                "Чтение времени и кода перепрограммирования прибора",
                                "Чтение времени и кода словосостояния прибора",
                                "Чтение времени коррекции расписания утренних и вечерних максимумов мощности"
                            }
                    },
                    new BlockTemplateItemStorage
                    {
                        Name = "Данные",
                        Address = new BlockTemplateAddress(1),
                        Size = new BlockTemplateAddress(0),
                        ValueType = BlockTemplateValueType.ByteArray
                    })
            };

        /// <summary>
        /// This is a const rather than a static field, so its value is available while
        /// TrfSystemJournalEventDescriptions, declared above it, is being initialized. The
        /// PropertyChange event uses it as the name of its third field: the 1-byte value at offset
        /// 4, after two 2-byte ids at offsets 0 and 2. Other code can refer to that field through
        /// this shared name.
        /// </summary>
        public const String TrfSystemJournal_PropertyChange_PropertyValue_Name = "PropertyValue";

        /// <summary>
        /// Наиментовние событий системного журнала
        /// </summary>
        public static readonly String[] TrfSystemJournal_StateNames =
            TrfSystemJournalEventDescriptions.Select(desc => desc.Name).ToArray();

        /// <summary>
        /// The event table holds seven events. In each field, Address is a byte offset within the
        /// row data and Size a byte count; e.g. EventOnOff uses a 4-byte TDateTime at 0, a 2-byte
        /// UInt at 4 and a 1-byte UInt with four state names at 6. DeviceConfigChange has no fields
        /// and gets an empty array through params. Event ids must be unique or ToDictionary fails
        /// type initialization. TrfSystemJournal_StateNames, by contrast, lists names by table
        /// position, not by id value.
        /// </summary>
        private static readonly Dictionary<TrfSystemJournalEvent, TrfSystemJournalEventDescription> systemJournalEventDescriptionCache =
            TrfSystemJournalEventDescriptions.ToDictionary(desc => desc.Id);

        /// <summary>
        /// Найти описание системного события журнала по идентификатору
        /// </summary>
        /// <param name="eventId"></param>
        /// <returns></returns>
        public static TrfSystemJournalEventDescription FindSystemJournalEventDescription(
            TrfSystemJournalEvent eventId)
        {
            // Returns the description for an event id from the seven-entry index; its
            // DataItemDescriptions give the field layout of that event's row.
            return systemJournalEventDescriptionCache.FindObject(eventId);
        }
    }
}
