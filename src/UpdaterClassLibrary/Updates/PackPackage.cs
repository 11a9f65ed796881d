/*
 * XML node naming one package of a pack by its full name, stored as an attribute.
 */
using UpdaterClassLibrary.Net;
using System.Xml;
using UpdaterClassLibrary.Helpers;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
	public class PackPackage
	{
    [XmlAttribute]
    public string PackageFullName { get; set; }
	}
}
