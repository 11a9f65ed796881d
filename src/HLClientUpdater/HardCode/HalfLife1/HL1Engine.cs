/*
 * Game-specific hooks for the base engine folder. Presence is detected by a valve subfolder and
 * the pack name is fixed. After an update, the existing server-browser lists are written back
 * through ServerBrowser, then the old list files are removed.
 */
using System;
using System.IO;

namespace HLClientUpdater.HardCode.HalfLife1
{
  public class HL1Engine
  {
    /// <summary>
    /// Shared static slot for the loaded server list, cleared at the start of PostUpdate and again
    /// once the lists are saved.
    /// </summary>
    static HLServersGroupList Servers = null;

    public static bool CheckIsPresent(string GameDir)
    {
      return Directory.Exists(GameDir + "\\valve");
    }
    public static void PostUpdate(string GameDir)
    {
      Servers = null;

      //  STEAM-RELATED CODE
      if (!File.Exists(GameDir+"\\config\\rev_Serverbrowser.vdf"))
      {
        // This branch runs only while config\rev_Serverbrowser.vdf is absent, so the lists are
        // loaded and saved again at most until that file exists.
        Servers = ServerBrowser.LoadServers(GameDir, GameType.game_GoldSrc, true);
        //  An old list that can't be read is kept, not deleted
        if (Servers == null) return;
        ServerBrowser.SaveServers(GameDir, GameType.game_GoldSrc, Servers);

        Servers = null;
      }

      //  Delete server lists
      try { File.Delete(GameDir + "\\config\\serverbrowser.vdf"); } catch (Exception) { }
      // Each delete has its own try, so a missing folder or a locked file for one path does not
      // stop the other delete.
      try { File.Delete(GameDir + "\\platform\\config\\serverbrowser.vdf"); } catch (Exception) { }
    }

    public static string GetPackName()
    {
      return "hl1_engine";
    }
  }
}
