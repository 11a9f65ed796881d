/*
 * Records, for XML storage, which pack a file belongs to: the pack's internal name and version,
 * plus a file name. It also holds a link to the in-memory Pack object, which is not serialized.
 */
using System;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
    public class PackFile
    {
        [XmlAttribute]
        public string PackFileName
        {
            get; set;
        }

        [XmlAttribute]
        public string PackName
        {
            get; set;
        }

        [XmlAttribute]
        public string PackVersion
        {
            get; set;
        }

        /// <summary>
        /// This link is not written to XML, so after deserialization it stays null until it is
        /// assigned.
        /// </summary>
        [XmlIgnore]
        public Pack AssignedPack
        {
            get; set;
        }

        public void InitFrom(Pack cpack)
        {
            PackName = cpack.InternalName;
            PackVersion = cpack.Version;
            this.AssignedPack = cpack;
            // The file name is reset to empty, so it has to be assigned after InitFrom.
            PackFileName = "";
        }

        public PackFile()
        {
        }

        public PackFile(Pack cpack)
        {
            InitFrom(cpack);
        }
    }
}
