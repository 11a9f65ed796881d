/*
 * XML-serializable hosting data: a name, a disabled flag, and the blocks that ArchiveDownloader
 * searches for the next byte it needs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
    /* Classes for serialization */

    public class Source
    {
        public Source()
        {
        }
    }
    public class PkgHosting
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool Disabled { get; set; }

        public List<Block> Blocks;

        public PkgHosting()
        {
            // Starts empty, so a hosting with no blocks gives an empty list rather than null.
            Blocks = new List<Block>();
        }
    }
}
