/*
 * Where a shortcut is placed: GameDir (0) or Desktop (1).
 */
namespace UpdaterClassLibrary.Updates.CustomActions
{
    public enum ShortcutLocation
    {
        GameDir = 0,
        Desktop = 1
    }
}
