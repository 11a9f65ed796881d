/*
 * XML record for one file in an update: path, byte range, MD5, action and type as attributes, plus
 * two runtime flags. HostingSubnet pairs a subnet with a random factor and ad nodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UpdaterClassLibrary.Net;

namespace UpdaterClassLibrary.Updates
{
  public class UpdateFileInfo
  {
    [XmlAttribute]
    public string Path { get; set; }
    [XmlAttribute]
    public ulong Start { get; set; }
    [XmlAttribute]
    public ulong Size { get; set; }
    [XmlAttribute]
    public string MD5 { get; set; }
    [XmlAttribute]
    public UpdateFileAction Action { get; set; }
    [XmlAttribute]
    public UpdateFileType Type { get; set; }

    /// <summary>
    /// NeedUpdating and IsExists are set at runtime and never written to or read from XML.
    /// </summary>
    [XmlIgnore]
    public bool NeedUpdating { get; set; }
    [XmlIgnore]
    public bool IsExists { get; set; }
  }
  public class HostingSubnet
  {
    [XmlAttribute]
    public double RandomFactor { get; set; }

    public Subnet subnet;
    public List<AdvisermentNode> AdNodes;
  }
}
