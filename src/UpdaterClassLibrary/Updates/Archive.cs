/*
 * Describes an archive of update files: Start, End and the file list are serialized as XML, while
 * the display name, file count, total size, downloaded data and parent package are computed or set
 * at runtime and skipped by the serializer.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
    public class Archive
    {
        [XmlIgnore]
        private UInt64 _size;
        [XmlIgnore]
        public string Name
        {
            get
            {
                // One file shows its path, several show the first path followed by "; ...", and
                // none shows "empty".
                if (Files.Count == 1) return Files[0].Path;
                if (Files.Count > 1) return Files[0].Path + "; ...";
                return "empty";
            }
        }
        [XmlAttribute]
        public UInt64 Start { get; set; }
        [XmlAttribute]
        public UInt64 End { get; set; }

        [XmlIgnore]
        public int FilesCount { get { return Files.Count; } }
        [XmlIgnore]
        public UInt64 FilesSize { get 
        {
            // Recomputed on every read by summing each file's Size.
            _size = 0;
            foreach (UpdateFileInfo ufi in Files)
                _size += ufi.Size;
            return _size;
        } }
        public List<UpdateFileInfo> Files { get; set; }
        public Archive() 
        {
            Files = new List<UpdateFileInfo>();
        }

        [XmlIgnore]
        public byte[] DownloadedData;
        [XmlIgnore]
        public string DownloadedFile;
        [XmlIgnore]
        public Package ParentPackage;
    }
}
