/*
 * XML list of package hostings named <Name>.Sources, with Load overloads for a stream or a file
 * path that cast the shared XmlSerializeable loader's result.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UpdaterClassLibrary.Net;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
  public class PkgHostingList : XmlSerializeable
  {
    [XmlIgnore]
    public string FileName { get { return Name + ".Sources"; } }

    [XmlAttribute]
    public string Name { get; set; }

    public List<PkgHosting> PkgHostings;

    public PkgHostingList()
    {
      PkgHostings = new List<PkgHosting>();
    }

    static new public PkgHostingList Load(Stream stream)
    {
      return (PkgHostingList)XmlSerializeable.Load(stream, typeof(PkgHostingList));
    }
    static new public PkgHostingList Load(string fileName)
    {
      return (PkgHostingList)XmlSerializeable.Load(fileName, typeof(PkgHostingList));
    }
  }
}
