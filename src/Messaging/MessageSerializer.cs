/*
 * Converts objects to and from XML text with XmlSerializer. Serialize writes UTF-8 without a
 * byte-order mark into memory and decodes it back into a string, Deserialize reads from a string,
 * and CanDeserialize checks whether the root element suits type T.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RallaRia.Core.Messaging
{
	public class MessageSerializer : IMessageSerializer
	{
		public string Serialize<T>(T message)
		{
			var encoding = new UTF8Encoding(false);
			using (var stream = new MemoryStream())
			{
				WriteObjectToStream(stream, message, encoding);
				return encoding.GetString(stream.ToArray());
			}
		}

		public T Deserialize<T>(string text)
		{
			var serializer = new XmlSerializer(typeof(T));
			return (T)serializer.Deserialize(new StringReader(text));
		}
		
		private static void WriteObjectToStream<T>(Stream fileStream, T objectToWrite, Encoding encoding)
		{
			var serializer = new XmlSerializer(typeof(T));
			var settings = new XmlWriterSettings { Encoding = encoding };
			serializer.Serialize(XmlWriter.Create(fileStream, settings), objectToWrite);
		}
		
		public bool CanDeserialize<T>(string xml)
		{
			var serializer = new XmlSerializer(typeof(T));
			try
			{
				using (var reader = new StringReader(xml))
				{
					return serializer.CanDeserialize(XmlReader.Create(reader));
				}
			}
			catch (XmlException)
			{
				// Malformed XML makes CanDeserialize report false instead of throwing.
				return false;
			}
		}
	}
}
