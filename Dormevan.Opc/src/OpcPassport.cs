/*
 * Describes an application and the OPC servers it exposes, read from an XML file by
 * XmlSerialization2.Load. The root holds a service flag, an application id, names and a
 * description, plus lists of Data Access and Historical Data Access servers. Each server entry
 * gives a class id, a ProgId, a display name and a vendor name.
 */
using System;
using TorteBex.Library;

namespace Dormevan.Opc
{
    public class OpcPassport
    {
        public bool IsService
        {
            get { return _IsService; }
            set { _IsService = value; }
        }

        public Guid AppId
        {
            get { return _AppId; }
            set { _AppId = value; }
        }

        public string AppName
        {
            get { return _AppName; }
            set { _AppName = value; }
        }

        public string AppDisplayName
        {
            get { return _AppDisplayName; }
            set { _AppDisplayName = value; }
        }

        public string AppDescription
        {
            get { return _AppDescription; }
            set { _AppDescription = value; }
        }

        /// <summary>
        /// XmlElement on an array makes the serializer write each server as a repeated DaServer
        /// element directly under the root, with no wrapping list element.
        /// </summary>
        [System.Xml.Serialization.XmlElement("DaServer")]
        public Server[] DaServers
        {
            get
            {
                // The getter replaces null with an empty array, so callers can iterate without a
                // null check even when the XML has no DaServer elements.
                if (_DaServers == null)
                {
                    _DaServers = Array<Server>.Empty;
                }
                return _DaServers;
            }
            set { _DaServers = value; }
        }

        [System.Xml.Serialization.XmlElement("HdaServer")]
        public Server[] HdaServers
        {
            get
            {
                if (_HdaServers == null)
                {
                    _HdaServers = Array<Server>.Empty;
                }
                return _HdaServers;
            }
            set { _HdaServers = value; }
        }

        /// <summary>
        /// Reads the whole passport from the named file in one call.
        /// </summary>
        public static OpcPassport Load(string fileName)
        {
            return XmlSerialization2.Load<OpcPassport>(fileName);
        }

        public class Server
        {
            public Guid ClassId
            {
                get { return _ClassId; }
                set { _ClassId = value; }
            }

            public string ProgId
            {
                get { return _ProgId; }
                set { _ProgId = value; }
            }

            public string DisplayName
            {
                get { return _DisplayName; }
                set { _DisplayName = value; }
            }

            public string VendorName
            {
                get { return _VendorName; }
                set { _VendorName = value; }
            }

            private Guid _ClassId;
            private string _ProgId;
            private string _DisplayName;
            private string _VendorName;
        }

        /// <summary>
        /// Defaults to true, and XmlSerializer leaves a field untouched when its element is absent,
        /// so a passport without IsService is treated as a service.
        /// </summary>
        private bool _IsService = true;
        /// <summary>
        /// Иденфикатор приложения
        /// </summary>
        private Guid _AppId;
        private string _AppName;
        private string _AppDisplayName;
        private string _AppDescription;
        private Server[] _DaServers;
        private Server[] _HdaServers;
    }
}
