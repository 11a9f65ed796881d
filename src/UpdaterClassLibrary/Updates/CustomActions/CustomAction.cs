/*
 * Defines XML-serializable actions attached to a pack. The base Execute does nothing, and the two
 * file-list actions only carry a FilePath attribute without overriding it.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace UpdaterClassLibrary.Updates
{
    namespace CustomActions
    {
        public abstract class CustomAction
        {
            /// <summary>
            /// Excluded from XML, so it is neither read from nor written to the serialized form.
            /// </summary>
            [XmlIgnore]
            public Pack ParentPack;

            public virtual void Execute(HLClientUpdater.UpdateStatus updStat, CA_ExecutingEvent evt)
            { 
            }
        }

        public class CA_UpdateFileList_Add : CustomAction
        {
            [XmlAttribute]
            public string FilePath;
        }

        public class CA_UpdateFileList_Remove : CustomAction
        {
            [XmlAttribute]
            public string FilePath;
        }
    }
}
