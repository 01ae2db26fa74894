/*
 * Serializes an object into a fresh `XDocument` with `XmlSerialization2`, disposing the writer
 * before reading `Root`.
 */
using TorteBex.Library;
using System.Xml;
using System.Xml.Linq;

namespace Dormevan.LPort.OpcServer
{
	[ToLibrary("TorteBex.Library")]
	static class XmlHlp
	{
		public static XElement SerializeToXElement<T>(this T obj)
		{
			var doc = new XDocument();
			using (XmlWriter wr = doc.CreateWriter())
				XmlSerialization2.Save(obj, wr);
			return doc.Root;
		}
	}
}
