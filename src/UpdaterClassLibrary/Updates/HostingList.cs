/*
 * XML-serialized list of hostings stored as <Name>.hostingList, plus per-country entries with a
 * random factor and ad nodes. Loading registers three Ad_ types as extra known types so the
 * serializer can read those derived types. PostLoad runs each hosting's own PostLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UpdaterClassLibrary.Net;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
    public class HostingList : XmlSerializeable
    {
      public const string FILE_TYPE = "HostingList";
      public const string FILE_EXT = ".hostingList";

      [XmlIgnore]
      public string FileName { get { return Name + FILE_EXT; } }

      [XmlAttribute]
      public string Name { get; set; }
      public List<Hosting> Hostings;

      public HostingList()
      {
        Hostings = new List<Hosting>();
      }

      static new public HostingList Load(Stream stream)
      {
        // Both Load overloads pass the same extra types, so a type added to one must be added to
        // the other.
        return (HostingList)XmlSerializeable.Load(stream, typeof(HostingList), new System.Type[] { typeof(Ad_UpdatingBanner), typeof(Ad_SponsoredFavorite), typeof(Ad_ContentProvBanner) });
      }
      static new public HostingList Load(string fileName)
      {
        return (HostingList)XmlSerializeable.Load(fileName, typeof(HostingList), new System.Type[] { typeof(Ad_UpdatingBanner), typeof(Ad_SponsoredFavorite), typeof(Ad_ContentProvBanner) });
      }
      public override void PostLoad()
      {
        foreach (Hosting h in Hostings)
        {
          h.PostLoad();
        }
      }
    }
    public class HostingCountry
    {
      [XmlAttribute]
      public string CountryCode { get; set; }
      [XmlAttribute]
      public double RandomFactor { get; set; }

      [XmlIgnore]
      public string CountryName { get { return ""; } }

      public List<AdvisermentNode> AdNodes;
    }
}
