/*
 * Holds a bundle of pack descriptions that the loaders search by name and version before they
 * download packs one at a time. Both Load overloads deserialize XML through the base class.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
	public class PackCollection : XmlSerializeable
	{
		public List<Pack> Packs
		{
			get; set;
		}

		public PackCollection()
		{
			Packs = new List<Pack>();
		}

		public static PackCollection Load(Stream stream)
		{
			return (PackCollection)Load(stream, typeof(PackCollection));
		}

		public static PackCollection Load(string fileName)
		{
			return (PackCollection)Load(fileName, typeof(PackCollection));
		}
	}
}
