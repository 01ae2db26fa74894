/*
 * Defines the columns of the device table. Each member carries a DataAnnotations Display attribute
 * whose Name is the Russian header caption, which can be read through reflection.
 */
using System.ComponentModel.DataAnnotations;

namespace Dormevan.Ui.Data.Enums
{
    public enum DeviceTableColumnType
    {
        [Display(Name = "№")]
        Number,

        [Display(Name = "Название")]
        Name,

        [Display(Name = "Сетевой адрес")]
        Url,

        [Display(Name = "В опросе")]
        Enabled,

        [Display(Name = "Прочитана конфиг.")]
        Configured,

        [Display(Name = "Глубина подписки")]
        AdviseDepth,

        [Display(Name = "Позиция в очереди")]
        QueuePosition,

        [Display(Name = "Качество связи")]
        CommunicationQuality,

        [Display(Name = "Время приборов, разница")]
        DeviceTimeDelta,

        [Display(Name = "Последняя ошибка/ОК")]
        LastError,

        [Display(Name = "Последняя попытка связи")]
        LastCall,

        [Display(Name = "Последняя успешная связь")]
        LastSuccessCall,

        /// <summary>
        /// One caption covers both the sent and the received byte counts, so this single column
        /// stands for the pair.
        /// </summary>
        [Display(Name = "Послано/принято байт")]
        SentReceived
    }
}
