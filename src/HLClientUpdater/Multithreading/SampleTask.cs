/*
 * Runs the updater's start-up work. It checks whether the updater executable must be replaced,
 * loads the pack list and pack descriptions, looks up the client's IP and country, and sorts
 * hostings into groups on updStatus. TaskBody drives the run: if the customization address yields
 * a head mirror container, everything is read from it; otherwise TryServer tries each configured
 * server in turn until one succeeds. Custom packs are merged last by TryCustomServer. TaskBody
 * returns true on every path, so callers read the outcome from SuccessComplete and
 * SelfUpdateNeeded.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Net;
using HLClientUpdater.Translation;
using HLClientUpdater.Http;

namespace HLClientUpdater.Multithreading
{
	public class SampleTask : AsyncTask
	{
		public UpdateStatus updStatus;
		public bool SuccessComplete;
		public bool OnlyPacklistNeeded;
		public bool SelfUpdateNeeded;
		/// <summary>
		/// Set inside TaskBody; it is volatile so that other threads reading it see the write.
		/// </summary>
		public volatile bool Started;

		/// <summary>
		/// Filled at the start of TaskBody before any server is contacted, because CheckForUpdate
		/// compares the server's uppercased hash against it.
		/// </summary>
		private string _SelfMD5;
		public string UpdateFileName;

		#region INITIALIZATION

		/// <summary>
		/// Fetches ServerUrl + name + ".packList", for example "…/_current.packList", and returns
		/// null if the request or the parse fails. The finally closes the stream and response on
		/// every path, including the return inside the catch.
		/// </summary>
		private PackList LoadPackList(string ServerUrl, string PacklistName)
		{
			WebResponse resp;
			Stream fileStream;
			PackList packl = null;

			string packListUrl = ServerUrl + PacklistName + ".packList";

			resp = HttpGetFile.GetWebResponse(packListUrl, true);
			if (resp == null)
				return null;

			fileStream = resp.GetResponseStream();
			
			try
			{
				packl = PackList.Load(fileStream);
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				fileStream.Close();
				resp.Close();
			}

			return packl;
		}

		private Pack LoadPack(string ServerUrl, string PackName)
		{
			Pack p = null;
			string packFileAddr;
			WebResponse packResponse;
			Stream packStream;

			// The pack file name is escaped so that spaces or reserved characters stay valid in
			// the URL.
			packFileAddr = ServerUrl + "packs/" + Uri.EscapeDataString(PackName);
			packResponse = HttpGetFile.GetWebResponse(packFileAddr, true);
			if (packResponse == null)
				return null;

			packStream = packResponse.GetResponseStream();
			try
			{
				p = Pack.Load(packStream);
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				packStream.Close();
				packResponse.Close();
			}

			// Main packs are clamped to levels 0..4. TryCustomServer adds 5 to custom packs, so
			// they take 5..9 and never share a level with a main pack.
			if (p.DependencyLevel < 0) p.DependencyLevel = 0;
			if (p.DependencyLevel > 4) p.DependencyLevel = 4;

			return p;
		}

		/// <summary>
		/// Merges the "_custom" list into updStatus on an all-or-nothing basis. Every pack must
		/// load, and no pack name or internal name may already exist, or the method returns false
		/// before anything is added. updStatus._packList must already be loaded. TaskBody ignores
		/// the result.
		/// </summary>
		private bool TryCustomServer(string ServerUrl)
		{
			PackList currentList = LoadPackList(ServerUrl, "_custom");
			if (currentList == null)
				return false;

			var curPackList = new List<Pack>();

			//LOAD
			foreach (PackFile packFile in currentList.PackFiles)
			{
				Pack p = LoadPack(ServerUrl, packFile.PackFileName);
				if (p == null) return false;

				p.ServerURL = ServerUrl;
				curPackList.Add(p);

				packFile.AssignedPack = p;
			}

			//CHECK DUPS
			foreach (PackFile packFile in currentList.PackFiles)
			{
				PackFile dupl = updStatus._packList.PackFiles.Find(x => x.PackName == packFile.PackName);
				if (dupl != null)
					return false;
			}

			foreach (Pack curPack in curPackList)
			{
				Pack dupl = updStatus._packs.Find(x => x.InternalName == curPack.InternalName);
				if (dupl != null)
					return false;
				curPack.DependencyLevel += 5;
				curPack.IsCustom = true;
			}

			foreach (Pack p in curPackList)
			{
				updStatus._packs.Add(p);
			}

			foreach (PackFile pf in currentList.PackFiles)
			{
				updStatus._packList.PackFiles.Add(pf);
			}

			return true;
		}

		/// <summary>
		/// Reads the updater's published 32-character hash. It uses the head mirror when one is
		/// loaded, and then ServerUrl is unused; otherwise it uses HTTP. It returns false if the
		/// hash is unreadable or equal to _SelfMD5. Otherwise it downloads the new executable into
		/// a temp file and sets SelfUpdateNeeded.
		/// </summary>
		private bool CheckForUpdate(string ServerUrl)
		{
			WebResponse resp = null;
			Stream stream;
			byte[] readed = new byte[32];

			if (updStatus.HeadMirror == null)
			{
				resp = HttpGetFile.GetWebResponse(ServerUrl + "updater/" + Resources.InternalAppName + ".exe.md5", true);
				if (resp == null)
					return false;

				stream = resp.GetResponseStream();
			}
			else
			{
				stream = updStatus.HeadMirror.GetFileStream(@"updater\" + Resources.InternalAppName + ".exe.md5");
				if (stream == null)
					return false;
			}

			int dataLen = 0, n;
			// Read may return fewer bytes than requested, so the loop continues until 32 bytes
			// arrive or the stream ends. A 20-byte reply fails the check.
			while ((dataLen < 32) && ((n = stream.Read(readed, dataLen, 32 - dataLen)) > 0))
				dataLen += n;
			stream.Close();
			if (updStatus.HeadMirror == null)
				resp.Close();
			if (dataLen != 32)
				return false;

			string SvMd5 = Encoding.ASCII.GetString(readed).ToUpper();
			if (SvMd5 == _SelfMD5)
				return false;

			
			//GET SELF UPDATE
			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(LCore.GetString("INIT: DOWNLOADING UPDATER"), 1, 1, 1)));

			string suFileAddr;
			int dataLength;
			if (updStatus.HeadMirror == null)
			{
				resp = HttpGetFile.GetWebResponse(ServerUrl + "updater/" + Resources.InternalAppName + ".exe", true);
				if (resp == null)
					return false;

				stream = resp.GetResponseStream();
				// ContentLength is -1 when no length is sent, and the dataLength > 0 checks then
				// skip the byte progress reports.
				dataLength = (int)resp.ContentLength;
			}
			else
			{
				suFileAddr = @"updater\" + Resources.InternalAppName + ".exe";
				stream = updStatus.HeadMirror.GetFileStream(suFileAddr);
				if (stream == null)
					return false;
				dataLength = updStatus.HeadMirror.GetFileLength(suFileAddr);
			}

			// GetTempFileName creates an empty file, and the ".exe" suffix yields a second path,
			// which FileMode.Create creates or truncates.
			UpdateFileName = Path.GetTempFileName() + ".exe";
			FileStream updFileStream = new FileStream(UpdateFileName, FileMode.Create);

			if (dataLength > 0)
				if (ProgressChanged != null)
					ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(LCore.GetString("INIT: DOWNLOADING UPDATER"), 0, dataLength, 0)));
			byte[] buff = new byte[2048];
			try
			{
				dataLen = stream.Read(buff, 0, 2048);

				while (dataLen > 0)
				{
					updFileStream.Write(buff, 0, dataLen);
					dataLen = stream.Read(buff, 0, 2048);
					if (dataLength > 0)
						if (ProgressChanged != null)
							ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(null, 0, dataLength, (int)updFileStream.Position)));
				}
			}
			finally
			{
				updFileStream.Close();
				stream.Close();
				if (updStatus.HeadMirror == null)
					resp.Close();
			}

			SelfUpdateNeeded = true;
			return true;
		}

		/// <summary>
		/// A self-update found first ends this server's attempt successfully. After that it needs
		/// the pack list, a geo-IP reply, a description for every listed pack and the hosting list;
		/// any failure returns false so that the next server is tried.
		/// </summary>
		private bool TryServer(string ServerUrl)
		{
			WebResponse headResponse;
			Stream headStream;

			//CHECK FOR UPDATER SELF UPDATE
			if (!Program.NoSelfUpdate)
				if (CheckForUpdate(ServerUrl))
					return true;

			#region LOAD PACK LIST
			updStatus._packList = LoadPackList(ServerUrl, "_current");
			if (updStatus._packList == null)
				return false;

			if (OnlyPacklistNeeded)
				return true;

			#endregion

			#region GEO IP
			headResponse = HttpGetFile.GetWebResponse(ServerUrl + "geoip/geoip.php", false);
			if (headResponse == null)
				return false;

			headStream = headResponse.GetResponseStream();
			try
			{

				byte[] readed = new byte[128];
				// The reply is read once, up to 128 bytes, as "<ip> <country>". A reply with no
				// space makes ipAndCountry[1] throw, and the catch turns that into a failed
				// server.
				int dataLen = headStream.Read(readed, 0, 128);
				string data = Encoding.Default.GetString(readed, 0, dataLen);
				string[] ipAndCountry = data.Split(' ');
				updStatus.CurrentIp = Subnet.ParseIPAddress(ipAndCountry[0]);
				updStatus.CurrentCountry = ipAndCountry[1];
			}catch (Exception)
			{
				headStream.Close();
				headResponse.Close();
				return false;
			}

			headStream.Close();
			headResponse.Close();
			#endregion

			updStatus._packs.Clear();
			// The pack collection is optional. A missing or unparsable one leaves an empty
			// collection, and then every pack is downloaded on its own.
			headResponse = HttpGetFile.GetWebResponse(ServerUrl + "_current.packCollection", false);
			PackCollection packCol = null;
			if (headResponse != null)
			{
				headStream = headResponse.GetResponseStream();
				try
				{
					packCol = PackCollection.Load(headStream);
				}
				catch (Exception)
				{				
				}

				headStream.Close();
				headResponse.Close();
			}
			if (packCol == null)
				packCol = new PackCollection();

			//LOAD
			foreach (PackFile packFile in updStatus._packList.PackFiles)
			{
				Pack pk = packCol.Packs.Find(x => (x.InternalName == packFile.PackName) && (x.Version == packFile.PackVersion));
				if (pk == null)
				{
					pk = LoadPack(ServerUrl, packFile.PackFileName);
				}
				if (pk == null)
					return false;

				pk.ServerURL = ServerUrl;
				updStatus._packs.Add(pk);
				packFile.AssignedPack = pk;
			}

			#region LOADING HOSTINGS
			headResponse = HttpGetFile.GetWebResponse(ServerUrl + "_current.hostingList", false);
			if (headResponse == null)
				return false;

			headStream = headResponse.GetResponseStream();

			HostingList hsts;
			try
			{
				hsts = HostingList.Load(headStream);
			}
			catch (Exception)
			{
				headStream.Close();
				headResponse.Close();
				return false;
			}

			headStream.Close();
			headResponse.Close();
			#endregion

			//CLASSIFY HOSTINGS
			ProcessHostings(hsts, true);

			return true;
		}

		/// <summary>
		/// Assigns enabled hostings to GlobalHostlist groups in priority order: sponsored by the
		/// current customization link, then IP subnet, then country (only when CheckCountries),
		/// then positive RandomFactor. Each stage removes what it takes, so a hosting joins at most
		/// one group. Hostings that match nothing and have RandomFactor 0 are dropped, and the
		/// passed list is changed in place.
		/// </summary>
		private void ProcessHostings(HostingList hsts, bool CheckCountries)
		{
			#region SKIP DISABLED HOSTS
			// The index advances only when nothing was removed, because Remove shifts later items
			// down. For [A disabled, B], A is removed at index 0 and B, now at index 0, is checked
			// next.
			for (int i = 0; i < hsts.Hostings.Count; )
			{
				var hst = hsts.Hostings[i];
				if (hst.Disabled)
					hsts.Hostings.Remove(hst);
				else
					i++;
			}
			// With no enabled hosting this returns before the Clear below, so the previous
			// GlobalHostlist is kept.
			if (hsts.Hostings.Count <= 0) return;
			#endregion

			updStatus.GlobalHostlist.Clear();

			#region CLASSIFY HOSTINGS
			string customPacksAddr = CustomPacksHelper.GetCustomizationAddr();
			if (customPacksAddr != null)
				for (int i = 0; i < hsts.Hostings.Count; )
				{
					var hst = hsts.Hostings[i];
					HostingSponsorData sponsorData = hst.Sponsoring.Find(x => x.CustomLink == customPacksAddr);
					if (sponsorData != null)
					{
						updStatus.GlobalHostlist.SponsoredHostings.AddHosting(hst, sponsorData.RandomFactor, sponsorData.AdNodes);
						hsts.Hostings.Remove(hst);
					}
					else
						i++;
				}
			
			for (int i = 0; i < hsts.Hostings.Count; )
			{
				var hst = hsts.Hostings[i];
				if (hst.CheckIPRanges)
				{
					HostingSubnet matchedSubnet = hst.GetMatchedSubnet(updStatus.CurrentIp);
					if (matchedSubnet != null)
					{
						updStatus.GlobalHostlist.IpMatchedHostings.AddHosting(hst, matchedSubnet.RandomFactor,
																			  matchedSubnet.AdNodes);
						hsts.Hostings.Remove(hst);
					}
					else
						i++;
				}else
					i++;
			}

			if (CheckCountries)
				for (int i = 0; i < hsts.Hostings.Count; )
				{
					var hst = hsts.Hostings[i];
					if (hst.CheckCountry)
					{
						if (hst.IsCountryAllowed(updStatus.CurrentCountry))
						{
							HostingCountry c = hst.CountryCodes.Find(x => x.CountryCode == updStatus.CurrentCountry);
							updStatus.GlobalHostlist.CountryMatchedHostings.AddHosting(hst, c.RandomFactor, c.AdNodes);
							hsts.Hostings.Remove(hst);
						}
						else
							i++;
					}
					else
						i++;
				}

			for (int i = 0; i < hsts.Hostings.Count; )
			{
				var hst = hsts.Hostings[i];
				if (hst.RandomFactor > 0)
				{
					updStatus.GlobalHostlist.RandomHostings.AddHosting(hst, hst.RandomFactor, hst.GlobalAdNodes);
					hsts.Hostings.Remove(hst);
				}
				else
					i++;
			}
			#endregion
		}

		/// <summary>
		/// Downloads head.dat from the customization address into memory and opens it as the head
		/// mirror container. Any failure leaves HeadMirror null, and TaskBody then uses the server
		/// list.
		/// </summary>
		private void TryLoadHeadMirror(string CustomAddr)
		{
			string headMirrorUrl = CustomAddr + "head.dat";

			WebResponse resp = HttpGetFile.GetWebResponse(headMirrorUrl, false);
			if (resp == null)
				return;

			Stream respStream = resp.GetResponseStream();
			if (respStream == null)
			{
				resp.Close();
				return;
			}
			
			MemoryStream headMemory = new MemoryStream();
			try
			{
				StreamHelper.CopyStream(respStream, headMemory);
				// The copy leaves the position at the end, so it is rewound for the container to
				// read from the first byte.
				headMemory.Position = 0;
				updStatus.HeadMirror = new UpdaterClassLibrary.Extensions.SimpleContainer(headMemory);
			}
			catch (Exception)
			{
				updStatus.HeadMirror = null;
				return;
			}
			finally
			{
				respStream.Close();
				resp.Close();
			}
		}

		/// <summary>
		/// Loads the same data as TryServer but from the head mirror, using backslash paths. Here a
		/// missing pack collection fails the load. Packs get an empty ServerURL. With no geo-IP
		/// lookup, country matching is turned off.
		/// </summary>
		private bool LoadFromHeadMirror()
		{
			Stream stream = updStatus.HeadMirror.GetFileStream(@"_current.packList");
			if (stream == null)
				return false;

			updStatus._packList = PackList.Load(stream);
			if (updStatus._packList == null)
				return false;

			if (OnlyPacklistNeeded)
				return true;

			updStatus._packs.Clear();
			stream = updStatus.HeadMirror.GetFileStream(@"_current.packCollection");
			if (stream == null)
				return false;

			PackCollection packCol = null;
			try
			{
				packCol = PackCollection.Load(stream);
			}
			catch (Exception)
			{				
			}

			if (packCol == null)
				packCol = new PackCollection();

			//LOAD
			foreach (PackFile packFile in updStatus._packList.PackFiles)
			{
				Pack pk = packCol.Packs.Find(x => (x.InternalName == packFile.PackName) && (x.Version == packFile.PackVersion));
				if (pk == null)
				{
					stream = updStatus.HeadMirror.GetFileStream(@"packs\" + packFile.PackFileName);
					if (stream != null)
						try
						{
							pk = Pack.Load(stream);
						}
						catch (Exception)
						{
						}
				}
				if (pk == null)
					return false;

				pk.ServerURL = "";
				updStatus._packs.Add(pk);
				packFile.AssignedPack = pk;
			}

			//Load Hosting List
			stream = updStatus.HeadMirror.GetFileStream(@"_current.hostingList");

			HostingList hsts;

			try
			{
				hsts = HostingList.Load(stream);
			}
			catch (Exception)
			{
				return false;
			}
			ProcessHostings(hsts, false);

			return true;
		}

		public bool StartWakeupAsync()
		{		
			return base.StartTaskAsync();
		}

		protected override bool TaskBody()
		{
			string customAddr = CustomPacksHelper.GetCustomizationAddr();
			Started = true;

			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(LCore.GetString("INIT: INITIALIZING"), 1, 1, 1)));

			//CHECK OURSELVES
			_SelfMD5 = CustomPacksHelper.CalcSelfMD5();
			
			//SERVERS BUILD
			string[] allservers = Resources.Servers.Split(';');

			// The shared list is rebuilt from the ';'-separated Resources.Servers on every run;
			// "a;b;" gives "a", "b" and an empty entry.
			UpdServerList.ClearList();
			int cur;
			for (cur = 0; cur < allservers.Length; cur++)
				UpdServerList.AddServer(allservers[cur]);
			
			bool successUpd = false;
			SuccessComplete = false;

			updStatus = new UpdateStatus();

			//CONNECTING
			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(LCore.GetString("INIT: CONNECTING"), 1, 1, 1)));
			
			if (customAddr != null)
			{
				TryLoadHeadMirror(customAddr);
				
				// With a head mirror loaded, no update server is contacted, and a failed mirror
				// load ends the run with SuccessComplete false.
				if (updStatus.HeadMirror != null)
				{
					//CHECK FOR UPDATER SELF UPDATE
					if (!Program.NoSelfUpdate)
						if (CheckForUpdate(""))
						{
							//GOT UPDATER SELF UPDATE
							SuccessComplete = true;
							return true;
						}

					if (!LoadFromHeadMirror())
					{
						SuccessComplete = false;
						return true;
					}

					TryCustomServer(customAddr);
					SuccessComplete = true;
					return true;
				}
			}

			// GetList returns a copy, so MoveToLast can reorder the shared list during this loop.
			// A failing server goes to the end for later runs.
			LinkedList<string> servers = UpdServerList.GetList();
			foreach (string svr in servers)
			{
				if (TryServer(svr))
				{
					successUpd = true;
					updStatus.HeadServerURL = svr;
					break;
				}
				UpdServerList.MoveToLast(svr);
			}

			if (!successUpd)
			{
				SuccessComplete = false;
				return true;
			}

			// A pending self-update ends the run before custom packs are merged.
			if (SelfUpdateNeeded)
			{
				SuccessComplete = true;
				return true;
			}

			if (customAddr != null)
			{
				TryCustomServer(customAddr);
			}

			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(1, new ProgressData(LCore.GetString("INIT: DONE"), 1, 1, 1)));

			Thread.Sleep(100);
			SuccessComplete = true;
			return true;
		}
		#endregion
	}
}
