/*
 * Detects a Half-Life multiplayer install by checking for one map file under valve\maps, and after
 * an update places a Half-Life.lnk shortcut to hl.exe in the game directory.
 */
using System;
using UpdaterClassLibrary.Helpers;
using System.IO;

namespace HLClientUpdater.HardCode.HalfLife1
{
    public class hl_multiplayer
    {
        public static bool CheckIsPresent(string GameDir)
        {
            return File.Exists(GameDir + "\\valve\\maps\\crossfire.bsp");
        }
        public static void PostUpdate(string GameDir)
        {
            try
            {
                // Any failure while building or saving the shortcut is caught and ignored, so
                // PostUpdate never throws.
                Shortcut mysc = new Shortcut();
                mysc.Path = GameDir + "\\hl.exe";
                mysc.IconLocation = GameDir + "\\valve\\game.ico";
                mysc.IconID = 0;
                mysc.WorkingDirectory = GameDir;
                mysc.Save(GameDir + "\\Half-Life.lnk");
            }
            catch (Exception)
            {

            }
        }
        public static string GetPackName()
        {
            // Fixed pack identifier for this game.
            return "hl1_multiplayer";
        }
    }
}
