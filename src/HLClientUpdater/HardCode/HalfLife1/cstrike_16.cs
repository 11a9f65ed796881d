/*
 * Hooks for the cstrike game folder: detection by folder presence, a fixed pack name, and a
 * post-update step that writes a "Counter-Strike 1.6.lnk" shortcut into the game directory that
 * starts hl.exe with -game cstrike.
 */
using System;
using System.IO;
using UpdaterClassLibrary.Helpers;

namespace HLClientUpdater.HardCode.HalfLife1
{
  public class cstrike_16
  {
    public static bool CheckIsPresent(string GameDir)
    {
      return Directory.Exists(GameDir + "\\cstrike");
    }
    public static void PostUpdate(string GameDir)
    {
      // Any failure while building or saving the shortcut is swallowed, so the update finishes
      // without it.
      try
      {
        Shortcut shortcut = new Shortcut();
        shortcut.Path = GameDir+"\\hl.exe";
        shortcut.Arguments = "-game cstrike";
        shortcut.IconLocation = GameDir+"\\cstrike\\game.ico";
        shortcut.IconID = 0;
        shortcut.WorkingDirectory = GameDir;
        shortcut.Save(GameDir + "\\Counter-Strike 1.6.lnk");
      }
      catch (Exception)
      {
      }
    }
    public static string GetPackName()
    {
      return "cstrike_16";
    }
  }
}
