/*
 * Reads and writes a saved list of game servers in a brace-nested text format of quoted keys and
 * values. HLServersGroup holds one named group and writes each server through HLServerDescr.Write
 * one tab deeper. Parse walks FileParser tokens until a closing brace, and each entry's body is
 * read by HLServerDescr.Parse. AddServer updates the entry with a matching address in place, so it
 * never adds a second entry for an address already present.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UpdaterClassLibrary.Helpers;

namespace HLClientUpdater.HardCode
{
	#region HLServerDescr Class

	public class HLServerDescr
	{
		public string Id;
		public string Name;
		public string Address;
		public uint LastPlayed;
		public string GameDir;
		public uint AppId;

		public HLServerDescr()
		{
			Name = "";
			Address = "";
			GameDir = "";
			Id = "";
		}

		public void Write(StreamWriter wf, int deepness)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append('\t', deepness);
			string shft = sb.ToString();

			wf.WriteLine(shft + "\"" + Id + "\"");
			wf.WriteLine(shft + "{");

			string tshft = shft + "\t";

			wf.WriteLine(tshft + "\"name\"\t\t\"" + Name + "\"");
			wf.WriteLine(tshft + "\"address\"\t\t\"" + Address + "\"");
			wf.WriteLine(tshft + "\"lastplayed\"\t\"" + LastPlayed.ToString() + "\"");
			wf.WriteLine(tshft + "\"appid\"\t\t\"" + AppId.ToString() + "\"");
			wf.WriteLine(tshft + "\"gamedir\"\t\t\"" + GameDir + "\"");

			wf.WriteLine(shft + "}");
			wf.WriteLine(shft);
		}

		/// <summary>
		/// Reads tokens until a "}" token, which returns true; it returns false if input ends
		/// first. Keys are lowercased, so "Name" and "NAME" both fill Name. An unknown key has its
		/// one value token read and dropped, which keeps later keys aligned. Convert.ToUInt32
		/// throws on non-numeric text rather than returning false.
		/// </summary>
		public bool Parse(FileParser prs)
		{
			string read;
			for (; ; )
			{
				read = prs.ParseNext();
				if (read == null) return false;
				read = read.ToLower();
				if (read == "name")
				{
					string word = prs.ParseNext();
					if (word == null) return false;
					Name = word;
				}
				else if (read == "address")
				{
					string word = prs.ParseNext();
					if (word == null) return false;
					Address = word;
				}
				else if (read == "gamedir")
				{
					string word = prs.ParseNext();
					if (word == null) return false;
					GameDir = word;
				}
				else if (read == "lastplayed")
				{
					string word = prs.ParseNext();
					if (word == null) return false;
					LastPlayed = Convert.ToUInt32(word);
				}
				else if (read == "appid")
				{
					string word = prs.ParseNext();
					if (word == null) return false;
					AppId = Convert.ToUInt32(word);
				}
				else if (read == "}")
				{
					return true;
				}
				else
				{
					string word = prs.ParseNext();
					if (word == null) return false;
				}
			}
		}
	}

	#endregion

	public class HLServersGroup
	{
		public string GroupName;
		public List<HLServerDescr> Servers;

		public HLServersGroup()
		{
			Servers = new List<HLServerDescr>();
		}

		/// <summary>
		/// Matches Address exactly and case-sensitively. On a miss with createIfNotExists, a new
		/// entry is built but not put into Servers; AddServer inserts it afterwards.
		/// </summary>
		public HLServerDescr GetServer(string addr, bool createIfNotExists)
		{
			HLServerDescr findme = Servers.Find(x => x.Address == addr);
			if (findme == null)
			{
				if (createIfNotExists)
				{
					findme = new HLServerDescr();
					findme.Address = addr;
				}
			}
			return findme;
		}

		public void AddServer(string SrvName, string Addr, string gameDir, uint lastPlayed, uint appId)
		{
			HLServerDescr servr = GetServer(Addr, true);
			servr.Name = SrvName;
			servr.GameDir = gameDir;
			servr.AppId = appId;
			servr.LastPlayed = lastPlayed;
			if (!Servers.Contains(servr))
				Servers.Add(servr);
		}

		public void Write(StreamWriter wf, int deepness)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append('\t', deepness);
			string shft = sb.ToString();

			wf.WriteLine(shft + "\"" + GroupName + "\"");
			wf.WriteLine(shft + "{");

			// Ids are reassigned on every write, which replaces any Id set by Parse; three servers
			// become "0", "1" and "2" in list order.
			int serverIdGen = 0;
			foreach (HLServerDescr srv in Servers)
			{
				srv.Id = (serverIdGen++).ToString();
				srv.Write(wf, deepness + 1);
			}

			wf.WriteLine(shft + "}");
			wf.WriteLine(shft);
		}

		/// <summary>
		/// Each round reads one token and stops on "}". Otherwise it reads a second token as the
		/// new server's Id before the body is parsed. An early end of input returns false and keeps
		/// the servers already added.
		/// </summary>
		public bool Parse(FileParser prs)
		{
			string read;
			for (; ; )
			{
				read = prs.ParseNext();
				if (read == null) return false;
				read = read.ToLower();
				if (read == "}")
				{
					return true;
				}
				string word = prs.ParseNext();
				if (word == null) return false;
				HLServerDescr server = new HLServerDescr();
				server.Id = word;
				if (!server.Parse(prs)) return false;
				Servers.Add(server);

			}
		}
	}
}
