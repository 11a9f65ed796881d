/*
 * Keeps a list of hostings with a running sum of their random factors and draws one at random,
 * weighted by those factors. Adding, setting and removing a hosting adjust TotalRandomFactor step
 * by step. RefreshRandomFactor recomputes it from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UpdaterClassLibrary.Updates;

namespace HLClientUpdater
{
public class HostingGroup
{
	List<Hosting> Hostings { get; set; }
	double TotalRandomFactor { get; set; }

	public void AddRandomFactor(Hosting hst, double rfToAdd)
	{
		// Hostings are matched by Name here. A missing one is added as a copy starting at factor
		// 0, so rfToAdd becomes its whole factor.
		Hosting hstFound = Hostings.Find( x => x.Name == hst.Name );
		if (hstFound == null)
		{
			hstFound = new Hosting();
			hstFound.CopyDataFrom(hst);
			hstFound.RandomFactor = 0;
			Hostings.Add(hstFound);
		}

		hstFound.RandomFactor += rfToAdd;
		TotalRandomFactor += rfToAdd;
	}

	public void SetRandomFactor(Hosting hst, double rf)
	{
		Hosting hstFound = Hostings.Find( x => x.Name == hst.Name);
		if (hstFound == null)
		{
			hstFound = new Hosting();
			hstFound.CopyDataFrom(hst);
			hstFound.RandomFactor = 0;
			Hostings.Add(hstFound);
		}

		// The total moves only by the change: an existing factor of 2 set to 5 adds 3 to
		// TotalRandomFactor.
		double delta = rf - hstFound.RandomFactor;
		hstFound.RandomFactor = rf;
		TotalRandomFactor += delta;	
	}

	public void CopyPkgDataFrom(HostingGroup src)
	{
		TotalRandomFactor = 0;
		Hostings.Clear();
		foreach (Hosting hst in src.Hostings)
		{
			Hosting newHosting = new Hosting();
			newHosting.CopyDataFrom(hst);
			// CopyDataFrom clears package data, so the source's package data reference is put back
			// on the copy.
			newHosting.PackageHostingData = hst.PackageHostingData;
			Hostings.Add(newHosting);
			TotalRandomFactor += newHosting.RandomFactor;
		}
	}

	/// <summary>
	/// The list holds copies of src's hostings, so changing their package data leaves src as it
	/// was.
	/// </summary>
	public HostingGroup(HostingGroup src)
	{
		this.Hostings = new List<Hosting>();
		CopyPkgDataFrom(src);
	}

	public HostingGroup()
	{
		Hostings = new List<Hosting>();
	}

	public void ClearPackageData()
	{
		foreach (Hosting hst in Hostings)
			hst.PackageHostingData = null;
	}

	public void Clear()
	{
		TotalRandomFactor = 0;
		Hostings.Clear();
	}

        public void ClearAdCheckedFlag()
        {
            foreach (Hosting hst in Hostings)
                hst.CheckedBannerAd = false;
        }

	public void AddPackageHosting(PkgHosting pkgHosting)
	{
		foreach (Hosting hst in Hostings)
		{
			if (hst.Name == pkgHosting.Name)
			{
				hst.PackageHostingData = pkgHosting;
			}
		}
	}

	public bool IsHostingExists(Hosting hst)
	{
		foreach (Hosting hostingItem in Hostings)
		{
			if (hst == hostingItem)
				return true;
		}
		return false;
	}

	public Hosting GetHostingByName(string name)
	{
		return Hostings.Find(x => x.Name == name);
	}

	public void AddHosting(Hosting hst, double Factor, List<AdvisermentNode> adNodes)
	{
		// Duplicates are judged by reference. Hostings with a zero or negative factor are skipped,
		// so they can never be drawn. The instance itself is stored, not a copy.
		if (IsHostingExists(hst))
			return;
		if (Factor <= 0)
			return;
		Hostings.Add(hst);
		hst.currentAdNodes = adNodes;
		hst.RandomFactor = Factor;
		hst.OriginalFactor = Factor;
		TotalRandomFactor += Factor;
	}


	public bool TryRemove(Hosting hst)
	{
		if (IsHostingExists(hst))
		{
			Hostings.Remove(hst);
			TotalRandomFactor -= hst.RandomFactor;
			return true;
		}
		else
			return false;
	}

	public Hosting GetRandomHosting()
	{
		if (Hostings.Count <= 0)
			return null;

		if (Hostings.Count == 1)
			return Hostings[0];

		Random r = new Random();
		// dest falls in [0, Total) and the loop walks the cumulative ranges. Factors 2 and 3 give
		// a total of 5, and dest 3.7 misses [0,2] and lands in [2,5], picking the second hosting.
		double dest = r.NextDouble() * TotalRandomFactor;
		double sum = 0;
		foreach (Hosting hst in Hostings)
		{
			if (dest >= sum && dest <= sum + hst.RandomFactor)
				return hst;
			else
				sum += hst.RandomFactor;
		}
		// Reached only when dest lies past every range, as when TotalRandomFactor exceeds the sum
		// of the listed factors.
		return Hostings[0];
	}

	public void RefreshRandomFactor()
	{
		TotalRandomFactor = 0;
		foreach (Hosting hst in Hostings)
		{
			TotalRandomFactor += hst.RandomFactor;
		}
	}

	public void ClearHostingsWithNoPkgData()
	{
		Hosting hst;
		for (int i = 0; i < Hostings.Count; )
		{
			// The index advances only when a hosting is kept, so removing one does not skip the
			// next.
			hst = Hostings[i];
			if (hst.PackageHostingData == null)
				Hostings.Remove(hst);
			else
				i++;
		}
	}

}
}
