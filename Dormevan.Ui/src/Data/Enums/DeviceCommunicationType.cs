using System.ComponentModel.DataAnnotations;

namespace Dormevan.Ui.Data.Enums
{
    /// <summary>
    /// Вид связи с прибором; Display — подпись переключателя в окне адреса.
    /// </summary>
    public enum DeviceCommunicationType
    {
        /// <summary>
        /// None is value 0, the default for an unset field, and is shown as "Не указан".
        /// </summary>
        [Display(Name = "Не указан")]
        None,

        [Display(Name = "GSM")]
        Gsm,

        [Display(Name = "TCP/IP")]
        TcpIp,

        [Display(Name = "Последовательный порт")]
        SerialPort,

        [Display(Name = "OPC UA")]
        OpcUa
    }
}
