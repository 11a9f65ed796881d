using System.Collections.Generic;
using System.Xml.Serialization;
using UpdaterClassLibrary.Net;

namespace UpdaterClassLibrary.Updates
{
/// <summary>
/// Holds one download mirror's weights, allowed countries, subnets and ad bindings.
/// </summary>
public class Hosting
{
	public Hosting()
	{
		SpeedFactor = 5.0;
		MaxBonusFactor = 10.0;
		DlSpeed = -1;
		RandomFactor = 1.0;
		CountryCodes = new List<HostingCountry>();
		Subnets = new List<HostingSubnet>();
		GlobalAdNodes = new List<AdvisermentNode>();
		Ads = new List<Adviserment>();
		// Stays null until a group's AddHosting assigns it, so GetDlBannerAdviserment returns null
		// until then.
		currentAdNodes = null;
	}

	/// <summary>
	/// Copies only the name, the weight and the ad node list reference; the list is shared, not
	/// duplicated. Package data is reset to null.
	/// </summary>
	public void CopyDataFrom(Hosting src)
	{
		this.RandomFactor = src.RandomFactor;
		this.Name = src.Name;
		this.PackageHostingData = null;
                this.currentAdNodes = src.currentAdNodes;
	}

	/// <summary>
	/// Uses an exact, case-sensitive match. An empty CountryCodes list allows no country.
	/// </summary>
	public bool IsCountryAllowed(string countryCode)
	{
		foreach (HostingCountry hc in CountryCodes)
		{
			if (countryCode == hc.CountryCode)
				return true;
		}
		return false;
	}

	/// <summary>
	/// The first subnet in list order that contains the address wins.
	/// </summary>
	public HostingSubnet GetMatchedSubnet(uint address)
	{
		foreach (HostingSubnet subn in Subnets)
		{
			if (subn.subnet.IsAddrInRange(address))
				return subn;
		}
		return null;
	}

	/// <summary>
	/// A node whose AdIdent has no matching entry in Ads gets a null adNode.
	/// </summary>
	void PrepareAdNodesList(List<AdvisermentNode> lst)
	{
		foreach (AdvisermentNode node in lst)
		{
			Adviserment ad = Ads.Find(x => x.AdIdent == node.AdIdent);
			node.adNode = ad;
			node.adHosting = this;
		}
	}

	/// <summary>
	/// Call this after deserialization, before ad nodes are read, so each node is linked to its Ad
	/// and to this hosting.
	/// </summary>
	public void PostLoad()
	{
		PrepareAdNodesList(GlobalAdNodes);

		foreach (HostingCountry country in CountryCodes)
			PrepareAdNodesList(country.AdNodes);

		foreach (HostingSubnet subnet in Subnets)
			PrepareAdNodesList(subnet.AdNodes);
	}

	/// <summary>
	/// Returns the first banner in list order; any later banners are ignored.
	/// </summary>
	public Ad_UpdatingBanner GetDlBannerAdviserment()
	{
		if (currentAdNodes == null)
			return null;

		foreach (AdvisermentNode ad in currentAdNodes)
		{
			if (ad.adNode is Ad_UpdatingBanner)
				return (Ad_UpdatingBanner)ad.adNode;
		}

		return null;
	}

	/// <summary>
	/// An attribute of the download speed tests.
	/// Basically it indicates the download speed in threshes / secs
	/// </summary>
	[XmlAttribute]
	public double SpeedFactor { get; set; }

	/// <summary>
	/// "Raw" download speed bonus limit factor.
	/// Thresh-per-sec bonus is limited at this factor multiplied by SpeedFactor.
	/// </summary>
	[XmlAttribute]
	public double MaxBonusFactor { get; set; }

	[XmlAttribute]
	public string Name { get; set; }

	/// <summary>
	/// A random factor assigned to the hosting.
	/// </summary>
	/// <remarks>
	/// The hosting with the higher random factor
	/// has the higher probability to be selected compared
	/// to the hostings with the lesser RF.
	/// </remarks>
	[XmlAttribute]
	public double RandomFactor { get; set; }

	/// <summary>
	/// Whether hosting is disabled by server admin.
	/// </summary>
	[XmlAttribute]
	public bool Disabled { get; set; }

	[XmlAttribute]
	public bool CheckIPRanges {get; set;}

	[XmlAttribute]
	public bool CheckCountry { get; set; }

	[XmlIgnore]
	public double OriginalFactor { get; set; }

	[XmlIgnore]
	public double DlSpeed { get; set; }

	public List<Adviserment> Ads;
	public List<HostingCountry> CountryCodes;
	public List<HostingSubnet> Subnets;
	/// <summary>
	/// Sponsoring is not created by the constructor and stays null unless deserialization fills it.
	/// </summary>
	public List<HostingSponsorData> Sponsoring;

	public List<AdvisermentNode> GlobalAdNodes;

	[XmlIgnore]
	public List<AdvisermentNode> currentAdNodes;

	[XmlIgnore]
	public PkgHosting PackageHostingData;

	[XmlIgnore]
	public long BytesDownloaded;
	/// <summary>
	/// Clientside use of this hosting file only.
	/// Used to store a flag if we checked current ad for this hosting.
	/// With the flag set we won't add to the log the notification 
	/// that ad node has been shown.
	/// </summary>
	[XmlIgnore]
	public bool CheckedBannerAd;
}
}
