/*
 * Sponsor entry for a hosting: a custom link, its own random factor and ad nodes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
	public class HostingSponsorData
	{
		[XmlAttribute]
		public string CustomLink { get; set; }

		[XmlAttribute]
		public double RandomFactor { get; set; }

		public List<AdvisermentNode> AdNodes;
	}
}
