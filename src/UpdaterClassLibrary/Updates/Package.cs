/*
 * XML description of one package version: name, version, date, dependency level, archives to apply
 * and files to delete. FullName joins name and version with a dot, and FileName adds the .package
 * extension, e.g. Name maps and Version 3 give maps.3.package.
 */
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml;
using HLClientUpdater.Logging;
using UpdaterClassLibrary.Updates.CustomActions;

namespace UpdaterClassLibrary.Updates
{
  public class Package : XmlSerializeable
  {
    public const string FILE_TYPE = "Package";
    public const string FILE_EXT = ".package";

    [XmlIgnore]
    public string FileName { get => FullName+FILE_EXT; }
    [XmlIgnore]
    public string FullName { get => Name + "." + Version; }
    /// <summary>
    /// Sources, InternalDepLevel and parentPack are runtime-only and never written to or read from
    /// XML.
    /// </summary>
    [XmlIgnore]
    public PkgHostingList Sources;

    [XmlAttribute]
    public string Name { get; set; }
    [XmlAttribute]
    public string Version { get; set; }
    [XmlAttribute]
    public System.DateTime UpdateDate { get; set; }
    [XmlAttribute]
    public int DepLevel { get; set; }
    [XmlIgnore]
    public int InternalDepLevel { get; set; }

    [XmlIgnore]
    public Pack parentPack { get; set; }

    public List<Archive> Archives { get; set; }
    public List<UpdateFileInfo> DeleteFiles { get; set; }
   
    public Package()
    {
      // A new package defaults to the current local time; when loaded, the serializer replaces it
      // with the attribute's value if present.
      UpdateDate = System.DateTime.Now;

      Archives = new List<Archive>();
      DeleteFiles = new List<UpdateFileInfo>();
    }

    static new public Package Load(Stream stream)
    {
      return (Package)XmlSerializeable.Load(stream, typeof(Package));
    }
    static new public Package Load(string fileName)
    {
      return (Package)XmlSerializeable.Load(fileName, typeof(Package));
    }
  }
}
