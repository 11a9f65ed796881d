using System.Xml.Serialization;
using UpdatesClassLibrary.Compression;

namespace UpdatesClassLibrary.Updates
{
    #region Enums definitions

    /// <summary>
    /// update file type. Whether the update file is custom or global configured.
    /// </summary>
    public enum UpdateFileType
    {
        /// <summary>
        /// Customization is the zero value, the one an unset field takes.
        /// </summary>
        Customization,
        Regular
    }


    /// <summary>
    /// update file action, whether the file should be updated or deleted.
    /// </summary>
    public enum UpdateFileAction
    {
        /// <summary>
        /// Update is the zero value, used when the action is not given.
        /// </summary>
        Update,
        Delete
    }

    #endregion
}
