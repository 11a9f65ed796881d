/*
 * Declares XML-serialized advertisement entries whose values come from XML attributes. Subclasses
 * override ApplyAd to act on an UpdateStatus: a sponsored favorite is added through the favorites
 * custom action, and a content provider banner URL goes into the game's settings file. The
 * updating banner holds only a URL. AdvisermentNode pairs an ad id with a hosting and an ad
 * object, neither of which is read from XML.
 */
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Compression;
using System.Xml.Serialization;
using Microsoft.Win32;

using UpdaterClassLibrary.Extensions;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates.CustomActions;

namespace UpdaterClassLibrary.Updates
{
	public abstract class Adviserment
	{
		[XmlAttribute]
		public string AdIdent { get; set; }

		public virtual void ApplyAd(HLClientUpdater.UpdateStatus updStat)
		{
		}
	}

	public class Ad_UpdatingBanner : Adviserment
	{
		[XmlAttribute]
		public string BannerUrl { get; set; }
	}

	public class Ad_SponsoredFavorite : Adviserment
	{
		[XmlAttribute]
		public string ServerName;
		[XmlAttribute]
		public string ServerAddress;
		[XmlAttribute]
		public string ServerGameDir;
		[XmlAttribute]
		public uint AppId;

		public override void ApplyAd(HLClientUpdater.UpdateStatus updStat)
		{
			CA_Favorites_Add favoriteService = new CA_Favorites_Add
			                                         	{
			                                         		ServerName = this.ServerName,
			                                         		ServerAddress = this.ServerAddress,
			                                         		ServerGameDir = this.ServerGameDir,
			                                         		AppId = this.AppId,
			                                         		ParentPack = null
			                                         	};

			// Runs the favorites action as a post-update step with no parent pack.
			favoriteService.Execute(updStat, CA_ExecutingEvent.PostUpdate);
		}
	}

	public class Ad_ContentProvBanner : Adviserment
	{
		[XmlAttribute]
		public string Url;

		public override void ApplyAd(HLClientUpdater.UpdateStatus updStat)
		{
			Kernel32Helper.WritePrivateProfileString("Game", "ContentProviderBanner", Url, updStat.GamePath + @"\update\settings.ini");
		}
	}

	public class AdvisermentNode
	{
		[XmlAttribute]
		public string AdIdent { get; set; }

		[XmlIgnore]
		public Hosting adHosting { get; set; }
		[XmlIgnore]
		public Adviserment adNode { get; set; }
	}
}
