/*
 * Models a named, XML-serializable list of PackFile entries and loads it through the
 * XmlSerializeable base, casting the result to PackList.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace UpdaterClassLibrary.Updates
{
    public class PackList : XmlSerializeable
    {
        public const String FILE_TYPE = "PackList";

        public const String FILE_EXT = ".packList";

        [XmlIgnore]
        public String FileName { get { return Name + FILE_EXT; } }

        [XmlAttribute]
        public String Name { get; set; }

        public List<PackFile> PackFiles { get; set; }

        public PackList()
        {
            PackFiles = new List<PackFile>();
        }

        /// <summary>
        /// Hides the base Load with new so callers get a typed PackList instead of casting the
        /// result themselves.
        /// </summary>
        public new static PackList Load(Stream stream)
        {
            return (PackList)XmlSerializeable.Load(stream, typeof(PackList));
        }

        public new static PackList Load(String fileName)
        {
            return (PackList)XmlSerializeable.Load(fileName, typeof(PackList));
        }
    }
}
