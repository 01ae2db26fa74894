/*
 * Plain data holder pairing a client name with a TimeSpan lifetime.
 */
using System;

namespace Dormevan.Opc.Web
{
    public class ClientInfo
    {
        public string ClientName;
        public TimeSpan Lifetime;
    }


}
