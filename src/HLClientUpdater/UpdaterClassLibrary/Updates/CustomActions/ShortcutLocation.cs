/*
 * Chooses the base folder for a created shortcut: the game folder or the desktop.
 */
namespace HLClientUpdater.UpdaterClassLibrary.Updates.CustomActions
{
    public enum ShortcutLocation
    {
        GameDir,
        Desktop
    }
}
