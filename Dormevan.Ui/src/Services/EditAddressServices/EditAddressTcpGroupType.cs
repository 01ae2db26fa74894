/*
 * Converts TCP/IP-family device URLs to and from a TcpIpViewModel. The URL scheme selects the
 * protocol, and for UDP a trailing bitstuffing path segment tells the two UDP variants apart.
 * BuildLink writes the same scheme and suffix, so a link it produces parses back to the same
 * protocol.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.EditAddressServices
{
    public class EditAddressTcpGroupType : IEditAddressTcpGroupType, IEditAddressProtocolGroupsType<TcpIpViewModel>
    {
        public TcpIpViewModel GetModelDataByUrl(Uri url)
        {
            return new TcpIpViewModel(url.Authority, GetProtocolType(url));
        }
        private bool IsUdpHasBitstuffing(Uri url)
        {
            string lastEl = url.AbsolutePath.Split("/").Last();
            // Only an exact final segment counts: /3/bitstuffing gives true, while /3 gives false,
            // and so does a trailing slash, which leaves an empty last segment.
            return !string.IsNullOrEmpty(lastEl) && lastEl == "bitstuffing";
        }
        public ProtocolType GetProtocolType(Uri url)
        {
            return url.Scheme switch
            {
                "ip-auto" => ProtocolType.None,
                "http-trf" => ProtocolType.HTTP,
                "https-trf" => ProtocolType.HTTPS,
                "tcp-trf" => ProtocolType.TCP,
                "udp-lapb-trf" => !IsUdpHasBitstuffing(url) switch
                {
                    true => ProtocolType.UDP,
                    false => ProtocolType.UDPBitstuffing
                },
                _ => ProtocolType.None
            };
        }
        
        public string BuildLink (ProtocolAddressParams addressParams)
        {
            string scheme = BuildLinkScheme(addressParams.ProtocolType);
            string lapbAddres=string.Empty;
            if (addressParams.LapbAddress != null)
                lapbAddres = $"/{addressParams.LapbAddress}";
            string link= scheme + "://"+addressParams.Link+lapbAddres;
            if (addressParams.ProtocolType == ProtocolType.UDPBitstuffing)
                link += "/bitstuffing";
            return link;
        }
        /// <summary>
        /// Unknown values fall back to ip-auto, which GetProtocolType reads back as None.
        /// </summary>
        private string BuildLinkScheme(ProtocolType protocol)
        {
            switch (protocol)
            {
                case ProtocolType.None:
                    return "ip-auto";
                case ProtocolType.HTTP:
                    return "http-trf";
                case ProtocolType.HTTPS:
                    return "https-trf";
                case ProtocolType.TCP:
                    return "tcp-trf";
                case ProtocolType.UDP:
                case ProtocolType.UDPBitstuffing:
                    return "udp-lapb-trf";
                default:
                    return "ip-auto";
            }
        }
    }
}
