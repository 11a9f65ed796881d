using System;
using System.Linq;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Updates
{
	/// <summary>
	/// Block definition
	/// </summary>
	public class Block
	{
		/// <summary>
		/// Location of a block header in a file.
		/// </summary>
		[XmlAttribute]
		public UInt64 Start { get; set; }

		/// <summary>
		/// Block data size (without a header).
		/// </summary>
		[XmlAttribute]
		public UInt64 Size { get; set; }

		/// <summary>
		/// URL to download block data from.
		/// </summary>
		[XmlAttribute]
		public String Url { get; set; }
	}
}
