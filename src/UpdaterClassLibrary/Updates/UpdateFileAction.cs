/*
 * Per-file update operation: Update (0) or Delete (1), explicitly numbered.
 */
namespace UpdaterClassLibrary.Updates
{
    public enum UpdateFileAction
    {
        Update = 0,
        Delete = 1
    }
}
