/*
 * Defines the columns of the modem table. Each member's Display Name holds the Russian header
 * caption, in the same way as the device table columns.
 */
using System.ComponentModel.DataAnnotations;

namespace Dormevan.Ui.Data.Enums
{
    public enum ModemTableColumnType
    {
        [Display(Name = "№")]
        Number,

        [Display(Name = "Адрес")]
        Url,

        [Display(Name = "COM-Порт")]
        ComPort,

        [Display(Name = "Строка инициализации")]
        InitString,

        [Display(Name = "Тип модема")]
        ModemType,

        [Display(Name = "SIM-карта")]
        SimCard,

        [Display(Name = "Номер телефона")]
        PhoneNumber,

        [Display(Name = "Состояние")]
        CurrentState
    }
}
