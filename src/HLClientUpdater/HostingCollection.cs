/*
 * Sorts hostings into four tiers (sponsored, IP-matched, country-matched and random) and picks
 * download hostings from them in that order of priority. Most methods apply the same operation to
 * each of the four HostingGroups. GetNextPkgHosting keeps its last pick in _currentHosting and
 * removes it before drawing again, so repeated calls walk through the hostings and finally return
 * null. The copy constructor, AddPackageHosting and ClearHostingsWithNoPkgData form a sequence:
 * copy the tiers without package data, attach package data by name, then drop hostings that got
 * none.
 */
using UpdaterClassLibrary.Updates;

namespace HLClientUpdater
{
	public class HostingCollection
	{
#region HostingGroup
public HostingGroup SponsoredHostings { get; set; }

public HostingGroup IpMatchedHostings { get; set; }

public HostingGroup CountryMatchedHostings { get; set; }

public HostingGroup RandomHostings { get; set; }

/// <summary>
/// The last hosting returned by GetNextPkgHosting. The next call removes it from its tier, unless
/// ResetCurrentHosting cleared it first.
/// </summary>
private Hosting _currentHosting;

public Hosting GetHostingByName(string name)
{
	Hosting retVal;
	// Tiers are searched in priority order, so a name present in several tiers resolves to the
	// highest tier's copy. The result is null if no tier has the name.
	retVal = SponsoredHostings.GetHostingByName(name);
	if (retVal != null)
		return retVal;
	retVal = IpMatchedHostings.GetHostingByName(name);
	if (retVal != null)
		return retVal;
	retVal = CountryMatchedHostings.GetHostingByName(name);
	if (retVal != null)
		return retVal;
	retVal = RandomHostings.GetHostingByName(name);
	return retVal;
}

public void RefreshRandomFactor()
{
	SponsoredHostings.RefreshRandomFactor();
	IpMatchedHostings.RefreshRandomFactor();
	CountryMatchedHostings.RefreshRandomFactor();
	RandomHostings.RefreshRandomFactor();
}

public void CopyPkgDataFrom(HostingCollection src)
{
	SponsoredHostings.CopyPkgDataFrom(src.SponsoredHostings);
	IpMatchedHostings.CopyPkgDataFrom(src.IpMatchedHostings);
	CountryMatchedHostings.CopyPkgDataFrom(src.CountryMatchedHostings);
	RandomHostings.CopyPkgDataFrom(src.RandomHostings);
}

public HostingCollection(HostingCollection src)
{
	this.SponsoredHostings = new HostingGroup(src.SponsoredHostings);
	this.IpMatchedHostings = new HostingGroup(src.IpMatchedHostings);
	this.CountryMatchedHostings = new HostingGroup(src.CountryMatchedHostings);
	this.RandomHostings = new HostingGroup(src.RandomHostings);

	this.SponsoredHostings.ClearPackageData();
	this.IpMatchedHostings.ClearPackageData();
	this.CountryMatchedHostings.ClearPackageData();
	this.RandomHostings.ClearPackageData();
}

		/// <summary>
		/// Clears the flags that indicate if we checked an ad for this hosting before.
		/// </summary>
		public void ClearAdCheckedFlag()
		{
			this.SponsoredHostings.ClearAdCheckedFlag();
			this.IpMatchedHostings.ClearAdCheckedFlag();
			this.CountryMatchedHostings.ClearAdCheckedFlag();
			this.RandomHostings.ClearAdCheckedFlag();
		}

public HostingCollection()
{
	SponsoredHostings = new HostingGroup();
	IpMatchedHostings = new HostingGroup();
	CountryMatchedHostings = new HostingGroup();
	RandomHostings = new HostingGroup();
}

public Hosting GetNextPkgHosting()
{
	// Remove the hosting that has been already checked.
	if (_currentHosting != null)
	{
		// Removal compares references, so only the exact instance handed out earlier is removed,
		// and only from the first tier that holds it.
		if (!SponsoredHostings.TryRemove(_currentHosting))
			if (!IpMatchedHostings.TryRemove(_currentHosting))
				if (!CountryMatchedHostings.TryRemove(_currentHosting))
					RandomHostings.TryRemove(_currentHosting);
	}

	// Choose the next hosting.
	_currentHosting = SponsoredHostings.GetRandomHosting();
	// A lower tier is drawn from only when every higher tier is empty. For example, with no
	// sponsored hostings and two IP-matched ones, the pick is weighted between those two.
	if (_currentHosting == null)
	{
		_currentHosting = IpMatchedHostings.GetRandomHosting();
		if (_currentHosting == null)
		{
			_currentHosting = CountryMatchedHostings.GetRandomHosting();
			if (_currentHosting == null)
			{
				_currentHosting = RandomHostings.GetRandomHosting();
			}
		}
	}

	if (_currentHosting != null)
	{
		return _currentHosting;
	}
	return null;
}

public Hosting GetCurrentPkgHosting()
{
	if (_currentHosting == null)
	{
		return GetNextPkgHosting();
	}
	else
	{
		return _currentHosting;
	}
}

public void ResetCurrentHosting()
{
	_currentHosting = null;
}

public void AddPackageHosting(PkgHosting pkgHosting)
{
	this.SponsoredHostings.AddPackageHosting(pkgHosting);
	this.IpMatchedHostings.AddPackageHosting(pkgHosting);
	this.CountryMatchedHostings.AddPackageHosting(pkgHosting);
	this.RandomHostings.AddPackageHosting(pkgHosting);
}

public void ClearHostingsWithNoPkgData()
{
	this.SponsoredHostings.ClearHostingsWithNoPkgData();
	this.IpMatchedHostings.ClearHostingsWithNoPkgData();
	this.CountryMatchedHostings.ClearHostingsWithNoPkgData();
	this.RandomHostings.ClearHostingsWithNoPkgData();

	// Removing hostings leaves each group's total random factor unchanged, so the totals are
	// recomputed here to keep weighted draws in range.
	this.SponsoredHostings.RefreshRandomFactor();
	this.IpMatchedHostings.RefreshRandomFactor();
	this.CountryMatchedHostings.RefreshRandomFactor();
	this.RandomHostings.RefreshRandomFactor();
}
public void Clear()
{
	this.SponsoredHostings.Clear();
	this.IpMatchedHostings.Clear();
	this.CountryMatchedHostings.Clear();
	this.RandomHostings.Clear();
}
#endregion
	}
}
