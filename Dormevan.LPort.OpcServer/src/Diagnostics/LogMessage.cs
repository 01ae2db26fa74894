/*
 * One log entry shaped for XML serialization: a Message root with time and action attributes and a
 * Value element.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Dormevan.LPort.OpcServer.Diagnostics
{
    [XmlRoot("Message")]
	public class LogMessage
    {
        [XmlAttribute("time")]
        public DateTime Time;

        [XmlAttribute("action")]
        public String Action;

        [XmlElement("Value")]
        public XmlElement Value;
    }
}
