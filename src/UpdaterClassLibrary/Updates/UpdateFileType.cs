/*
 * Classifies update files as Customization (0) or Regular (1).
 */
namespace UpdaterClassLibrary.Updates
{
    public enum UpdateFileType
    {
        Customization = 0,
        Regular = 1
    }
}
