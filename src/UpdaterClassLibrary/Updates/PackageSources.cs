/*
 * Holds a package GUID and its list of hostings. Load and Save read and write it as XML with
 * XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
    public class PackageSources
    {
        [XmlAttribute]
        public Guid PackageGuid
        {
            get; set;
        }

        public List<Hosting> Hostings
        {
            get;
            set;
        }

        public PackageSources()
        {
            // Guid.Empty stays in place when the loaded XML has no PackageGuid attribute.
            PackageGuid = Guid.Empty;
            Hostings = new List<Hosting>();
        }

        public static PackageSources Load(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                XmlSerializer ser = new XmlSerializer(typeof(PackageSources));
                // Malformed XML makes XmlSerializer throw InvalidOperationException, which reaches
                // the caller.
                return (PackageSources)ser.Deserialize(fs);
            }
        }

        public void Save(string fileName)
        {
            // File.Create replaces any existing file with the serialized content.
            using (FileStream fs = File.Create(fileName))
            {
                XmlSerializer ser = new XmlSerializer(typeof(PackageSources));
                ser.Serialize(fs, this);
            }
        }
    }
}
