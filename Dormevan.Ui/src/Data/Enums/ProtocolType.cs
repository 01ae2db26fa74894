/*
 * Lists the transport protocols a device can use, each with a Display caption for selection lists.
 */
using System.ComponentModel.DataAnnotations;

namespace Dormevan.Ui.Data.Enums
{
    public enum ProtocolType
    {
        /// <summary>
        /// The caption means automatic, so None stands for an automatic protocol choice rather than
        /// for a missing value.
        /// </summary>
        [Display(Name = "Авто")]
        None,

        [Display(Name = "TRF")]
        TRF,

        [Display(Name = "HTTP")]
        HTTP,

        [Display(Name = "HTTPS")]
        HTTPS,

        [Display(Name = "TCP")]
        TCP,

        [Display(Name = "UDP")]
        UDP,

        [Display(Name = "UDP + битстаффинг")]
        UDPBitstuffing
    }
}
