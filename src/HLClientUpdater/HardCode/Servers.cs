/*
 * Loads and saves a game's server browser list as a text file of quoted keys nested in braces.
 * ServerBrowser picks the file path, reads the first token as the root section name and passes the
 * tokenizer to HLServersGroupList.Parse. That parse keeps only the "favorites" and "history"
 * sections as HLServersGroup objects and skips every other section. Servers can then be added
 * through AddServerToGroup. SaveServers writes the whole tree back out with Write, indenting each
 * nesting level by one tab.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UpdaterClassLibrary.Helpers;
using System.IO;

namespace HLClientUpdater.HardCode
{
    public class HLServersGroupList
    {
        /// <summary>
        /// Root section name that Write emits; it defaults to "filters" and is replaced by the
        /// file's first token after a load.
        /// </summary>
        public string GroupListName;
        List<HLServersGroup> Groups;

        public HLServersGroupList()
        {
            Groups = new List<HLServersGroup>();

            GroupListName = "filters";
        }

        /// <summary>
        /// Matches by exact, case-sensitive name, and parsed groups are stored lowercased. Asking
        /// for "Favorites" with createIfNotExists set therefore adds a second group beside a loaded
        /// "favorites". Returns null when nothing matches and creation is off.
        /// </summary>
        public HLServersGroup GetGroup(string name, bool createIfNotExists)
        {
            var group = Groups.Find(x => x.GroupName == name);
            if (group == null)
            {
                if (createIfNotExists)
                {
                    group = new HLServersGroup();
                    group.GroupName = name;
                    Groups.Add(group);
                }
            }

            return group;
        }

        public void AddServerToGroup(string groupName, string SrvName, string Addr, string gameDir, uint lastPlayed, uint appId)
        {
            var group = GetGroup(groupName, true);

            group.AddServer(SrvName, Addr, gameDir, lastPlayed, appId);
        }

        /// <summary>
        /// Emits the quoted name, an opening brace, each group one tab deeper, the closing brace
        /// and a line holding only the indent. With deepness 1, each of these lines starts with one
        /// tab and the groups start with two.
        /// </summary>
        public void Write(StreamWriter wf, int deepness)
        {
            var pref = new StringBuilder();
            pref.Append('\t', deepness);
            var tabs = pref.ToString();

            wf.WriteLine($"{tabs}\"{GroupListName}\"");
            wf.WriteLine($"{tabs}{{");
            foreach (var group in Groups)
            {
                group.Write(wf, deepness + 1);
            }
            wf.WriteLine($"{tabs}}}");
            wf.WriteLine(tabs);
        }

        /// <summary>
        /// Expects the tokenizer to sit just after the section name. Returns true only on reaching
        /// the matching closing brace, and false if input ends first or any nested parse fails.
        /// </summary>
        public bool Parse(FileParser prs)
        {
            var curStr = prs.ParseNext();
            if (curStr != "{")
            {
                return false;
            }

            curStr = prs.ParseNext();
            while (curStr != null)
            {
                // Keys are compared lowercased, so "Favorites" and "HISTORY" also match.
                curStr = curStr.ToLower();
                if (curStr == "}")
                {
                    return true;
                }

                if ((curStr == "favorites") || (curStr == "history"))
                {
                    // One token is consumed here before the group parses the rest of its section.
                    // Running out of input at this point fails the whole parse.
                    var next = prs.ParseNext();
                    if (next == null)
                    {
                        return false;
                    }

                    var group = new HLServersGroup();
                    if (!group.Parse(prs))
                    {
                        return false;
                    }

                    // The group takes the lowercased key as its name, assigned only after its
                    // parse succeeds.
                    group.GroupName = curStr;

                    Groups.Add(group);
                }
                else
                {
                    // Any other key is followed either by a nested section, which Load_StubSection
                    // skips whole, or by a single value token, which is dropped.
                    var next = prs.ParseNext();
                    if (next == "{")
                    {
                        if (!prs.Load_StubSection())
                        {
                            return false;
                        }
                    }
                }

                curStr = prs.ParseNext();
            }

            return false;
        }
    }
    public static class ServerBrowser
    {
        /// <summary>
        /// Only GoldSrc games are handled; every other game type yields null.
        /// </summary>
        public static HLServersGroupList LoadServers(string gamePath, GameType gameType, bool LoadOld)
        {
            if (gameType == GameType.game_GoldSrc)
            {
                return LoadServers_GoldSrc(gamePath, LoadOld);
            }

            return null;
        }

        public static HLServersGroupList LoadServers_GoldSrc(string gamePath, bool LoadOld)
        {
            FileParser prs = null;
            string fileName;
            // With LoadOld set, serverbrowser.vdf is read from config, falling back to
            // platform\config. Otherwise only rev_ServerBrowser.vdf is tried. A file that does not
            // initialise gives null.
            if (LoadOld)
            {
                fileName = gamePath + "\\config\\serverbrowser.vdf";
                prs = new FileParser(fileName);
                if (!prs.IsInit())
                {
                    fileName = gamePath + "\\platform\\config\\serverbrowser.vdf";
                    prs = new FileParser(fileName);
                    if (!prs.IsInit())
                    {
                        return null;
                    }
                }
            }
            else
            {
                fileName = gamePath + "\\config\\rev_ServerBrowser.vdf";
                prs = new FileParser(fileName);
                if (!prs.IsInit())
                {
                    return null;
                }
            }

            // The first token is the root section name, kept so that a later save writes the same
            // name.
            var sect = prs.ParseNext();
            if (sect == null)
            {
                return null;
            }

            var lst = new HLServersGroupList();
            if (!lst.Parse(prs))
            {
                return null;
            }

            lst.GroupListName = sect;

            return lst;
        }

        public static void SaveServers(string gameDir, GameType gameType, HLServersGroupList servers)
        {
            // Creates the config folder if it is absent; File.CreateText then replaces any
            // existing file.
            Directory.CreateDirectory(gameDir + "\\config");

            var fs = File.CreateText(gameDir + "\\config\\rev_Serverbrowser.vdf");

            servers.Write(fs, 0);

            fs.Close();
        }
    }
}
