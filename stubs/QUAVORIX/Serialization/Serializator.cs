// Stand-in for the host program's file serializer (QUAVORIX.Serialization): one value per XML file.
using System.IO;
using System.Xml.Serialization;

namespace QUAVORIX.Serialization
{
	public class Serializator
	{
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(object));

		/// <summary>Writes <paramref name="o"/> (a primitive such as an int) to <paramref name="file"/>.</summary>
		public void Serialize(string file, object o)
		{
			using (FileStream fs = File.Create(file))
				serializer.Serialize(fs, o);
		}

		/// <summary>Reads back the value written by Serialize; null when the file does not exist.</summary>
		public object Deserialize(string file)
		{
			if (!File.Exists(file))
				return null;
			using (FileStream fs = File.OpenRead(file))
				return serializer.Deserialize(fs);
		}
	}
}
