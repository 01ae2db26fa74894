/*
 * Builds a lookup from URL scheme to driver object, loading each driver from the assembly and type
 * named in an XML config. If the config file is absent, the lookup stays empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using TorteBex.Library;

using Dormevan.LPort.Remote;

namespace Dormevan.LPort.OpcServer
{
    public class LPortDriverProvider
    {
        Dictionary<string, ILPortDriver> drivers = new Dictionary<string, ILPortDriver>();

        public LPortDriverProvider(string configPath)
        {
            if (File.Exists(configPath))
            {
                var config = XmlSerialization2.Load<LPortDriversConfig>(configPath);
                // Each description's driver is created once and shared by all of that
                // description's schemes. When several descriptions list the same scheme, grouping
                // keeps the first one in file order. ToDictionary runs the whole query here, so
                // every driver assembly loads in the constructor.
                drivers = (from p in config.LPortDriverDescriptions.OrEmpty()
                                            .Select(desc => new
                                            {
                                                UrlSchemes = desc.UrlSchemes,
                                                Driver = LoadDriver(desc)
                                            })
                           from scheme in p.UrlSchemes.OrEmpty()
                           select new
                           {
                               scheme = scheme,
                               Driver = p.Driver
                           })
                           .GroupBy(p => p.scheme)
                           .ToDictionary(p => p.Key, p => p.First().Driver)
                           ;
            }
        }

        static ILPortDriver LoadDriver(LPortDriverDescription desc)
        {
            string driversDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyPath = ApplicationHlp.MapPath(desc.AssemblyFileName, false);
            var assembly = Assembly.LoadFrom(assemblyPath);
            // Assembly.CreateInstance returns null when the type name is not found, and that null
            // is then stored in the lookup.
            return (ILPortDriver)assembly.CreateInstance(desc.DriverTypeName);
        }

        public ILPortDriver FindDriver(string urlScheme)
        {
            return drivers.FindObject(urlScheme);
        }

    }

    public class LPortDriversConfig
    {
        /// <summary>
        /// These are unwrapped repeated elements: each LPortDriverDescription element sits directly
        /// under the root, just as each UrlScheme element sits directly under its description.
        /// </summary>
        [System.Xml.Serialization.XmlElement("LPortDriverDescription")]
        public LPortDriverDescription[] LPortDriverDescriptions;
    }

    public class LPortDriverDescription
    {
        [System.Xml.Serialization.XmlElement("UrlScheme")]
        public string[] UrlSchemes;
        public string AssemblyFileName;
        public string DriverTypeName;
    }
}
