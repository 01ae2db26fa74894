using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TorteBex.Library
{
	/// <summary>Куда и как сохранять XML.</summary>
	public sealed class FileStreamInfo
	{
		public string FileName { get; private set; }
		public bool Formating { get; private set; }

		public static FileStreamInfo WithFilename(string path)
		{
			return new FileStreamInfo { FileName = path };
		}

		public FileStreamInfo WithFormating()
		{
			Formating = true;
			return this;
		}
	}

	/// <summary>Обёртка над XmlSerializer (обычный XML сериализатора).</summary>
	public static partial class XmlSerialization2
	{
		static XmlSerializer Serializer<T>(T obj)
		{
			Type type = typeof(T);
			if (obj != null && (type.IsAbstract || type.IsInterface || type == typeof(object)))
				type = obj.GetType();
			return new XmlSerializer(type);
		}

		public static T Load<T>(string path)
		{
			using (var stream = File.OpenRead(path))
				return Load<T>(stream);
		}

		static T Load<T>(Stream stream)
		{
			using (var reader = XmlReader.Create(stream))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}

		public static T LoadFromText<T>(string xml)
		{
			using (var reader = XmlReader.Create(new StringReader(xml)))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}

		/// <summary>XML, сжатый gzip.</summary>
		public static T LoadFromZip<T>(string path)
		{
			using (var stream = File.OpenRead(path))
				return LoadFromZip<T>(stream);
		}

		public static T LoadFromZip<T>(Stream stream)
		{
			using (var zip = new GZipStream(stream, CompressionMode.Decompress, true))
				return Load<T>(zip);
		}

		/// <summary>Пишет во временный файл рядом и затем заменяет им целевой.</summary>
		public static void Save<T>(T obj, FileStreamInfo target)
		{
			string path = Path.GetFullPath(target.FileName);
			string dir = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			string temp = path + ".tmp";
			var settings = new XmlWriterSettings { Indent = target.Formating, Encoding = new UTF8Encoding(false) };
			using (var writer = XmlWriter.Create(temp, settings))
				Save(obj, writer);
			File.Move(temp, path, true);
		}

		public static void Save<T>(T obj, XmlWriter writer)
		{
			Serializer(obj).Serialize(writer, obj);
		}

		public static string SaveToText<T>(T obj)
		{
			var sw = new StringWriter();
			using (var writer = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true }))
				Save(obj, writer);
			return sw.ToString();
		}
	}
}
