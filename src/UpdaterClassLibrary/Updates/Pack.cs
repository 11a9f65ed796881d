using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.IO;
using UpdaterClassLibrary.Updates.CustomActions;

namespace UpdaterClassLibrary.Updates
{
    /// <summary>
    /// Names another pack by its InternalName-style key; only PackName is serialized.
    /// </summary>
    public class PackDependence
    {
        [XmlAttribute]
        public String PackName { get; set; }
    }

    /// <summary>
    /// Represents a single update pack.
    /// </summary>
    public class Pack : XmlSerializeable
    {
        /// <summary>
        /// General update pack properties.
        /// </summary>
        public const String FILE_TYPE = "Pack";
        public const String FILE_EXT = ".pack";

        /// <summary>
        /// Every list starts empty, so a pack deserialized without those elements still has
        /// non-null collections to loop over.
        /// </summary>
        public Pack()
            : base()
        {
            Dependences = new List<PackDependence>();
            PackPackages = new List<PackPackage>();
            DependentPacks = new List<Pack>();
            ChildPacks = new List<Pack>();
            DependencyLevel = 0;
            RadioGroup = "";
        }

        [XmlIgnore]
        public String ServerURL;

        /// <summary>
        /// Whether there is an update available for this pack
        /// </summary>
        [XmlIgnore]
        public bool IsOutdated;

        /// <summary>
        /// Whether this pack is a custom user's update or general official JALMENO update
        /// </summary>
        [XmlIgnore]
        public bool IsCustom;

        /// <summary>
        /// Example: InternalName "core" with Version "1.2" gives "core.1.2.pack".
        /// </summary>
        [XmlIgnore]
        public String FileName
        {
            get
            {
                return InternalName + "." + Version + FILE_EXT;
            }
        }

        /// <summary>
        /// The human readable pack name.
        /// </summary>
        [XmlAttribute]
        public String DisplayName { get; set; }

        /// <summary>
        /// The internal name of the package.
        /// It's also as the name of pack's data directory on the server.
        /// </summary>
        [XmlAttribute]
        public String InternalName { get; set; }

        /// <summary>
        /// The pack version.
        /// </summary>
        [XmlAttribute]
        public String Version { get; set; }

        /// <summary>
        /// A human readable description of pack.
        /// </summary>
        [XmlElement]
        public String Description { get; set; }

        /// <summary>
        /// Whether this pack will be automatically selected if some
        /// other pack that depds on this one is selected.
        /// </summary>
        [XmlAttribute]
        public bool AutoSelection { get; set; }

        /// <summary>
        /// Specifies whether pack should be displayed in UI or not.
        /// </summary>
        [XmlAttribute]
        public bool Hidden { get; set; }

        /// <summary>
        /// The date when this pack has been updated.
        /// </summary>
        /// <remarks>This property is filled during server xml file generation.</remarks>
        [XmlAttribute]
        public DateTime UpdateDate { get; set; }

        [XmlAttribute]
        public String RadioGroup { get; set; }

        [XmlAttribute]
        public bool DefaultSelected { get; set; }

        [XmlAttribute]
        public int DependencyLevel { get; set; }

        [XmlElement]
        public string IconData { get; set; }

        public List<PackDependence> Dependences { get; set; }

        /// <summary>
        /// A list of packages that are included into this pack.
        /// </summary>
        public List<PackPackage> PackPackages { get; set; }

        [XmlIgnore]
        public List<Pack> DependentPacks { get; set; }

        [XmlIgnore]
        public List<Pack> ChildPacks { get; set; }

        [XmlIgnore]
        public TreeNode treeNode { get; set; }

        [XmlIgnore]
        public int InternalDependencyLevel { get; set; }

        public List<CustomAction> PostUpdateActions { get; set; }

        /// <summary>
        /// Loads an instance of Pack class from the given stream.
        /// </summary>
        /// <param name="stream">Stream that contains initiazed object data.</param>
        /// <returns>An instance of Pack class.</returns>
        public static Pack Load(Stream stream)
        {
            // XmlSerializer can only read the CustomAction subtypes listed here from
            // PostUpdateActions; a new action type must be added to both Load overloads.
            return (Pack)XmlSerializeable.Load(
                stream,
                typeof(Pack),
                new Type[] { 
                    typeof(CA_Favorites_Add), 
                    typeof(CA_DownloadFile), 
                    typeof(CA_UpdateFileList_Add),
                    typeof(CA_UpdateFileList_Remove),
                    typeof(CA_CreateShortcut)
                }
            );
        }

        /// <summary>
        /// Loads an instance of Pack class from the given file.
        /// </summary>
        /// <param name="fileName">An path to xml file containing initialized object data.</param>
        /// <returns>An instance of Pack class.</returns>
        public static Pack Load(String fileName)
        {
            return (Pack)XmlSerializeable.Load(
                fileName,
                typeof(Pack),
                new Type[] { 
                    typeof(CA_Favorites_Add), 
                    typeof(CA_DownloadFile), 
                    typeof(CA_UpdateFileList_Add),
                    typeof(CA_UpdateFileList_Remove),
                    typeof(CA_CreateShortcut)
                }
            );
        }

        /// <summary>
        /// Each child's InternalDependencyLevel is set to this pack's level plus 10 before this
        /// pack adds its own DependencyLevel. Example: a root at 0 with DependencyLevel 3 gives its
        /// children 10 and ends at 3 itself. Calling this again adds DependencyLevel again.
        /// </summary>
        public void AddChildsToTW(TreeNodeCollection parentNode)
        {
            treeNode = parentNode.Add(DisplayName);
            treeNode.Tag = this;

            foreach (Pack p in ChildPacks)
            {
                p.InternalDependencyLevel = this.InternalDependencyLevel + 10;
                p.AddChildsToTW(treeNode.Nodes);
            }

            this.InternalDependencyLevel += this.DependencyLevel;
        }

        /// <summary>
        /// Returns the highest InternalDependencyLevel in this pack's subtree, so it is only
        /// meaningful after AddChildsToTW has run.
        /// </summary>
        public int GetMaxDependencyLevel()
        {
            int outLevel = this.InternalDependencyLevel;
            int childLevel;
            foreach (Pack p in ChildPacks)
            {
                childLevel = p.GetMaxDependencyLevel();
                if (childLevel > outLevel)
                    outLevel = childLevel;
            }
            return outLevel;
        }

        /// <summary>
        /// Searches all descendants, not just direct children. Every descendant needs treeNode set
        /// by AddChildsToTW first, or this throws.
        /// </summary>
        public bool HasNodesSelected()
        {
            foreach (Pack p in ChildPacks)
            {
                if (p.treeNode.Checked)
                    return true;
                if (p.HasNodesSelected())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A selected descendant forces this node on. With nothing selected below, the node is
        /// cleared only if AutoSelection is set, so a pack the user picked stays picked. Setting
        /// Checked raises the TreeView check events.
        /// </summary>
        public void CheckTWDepend()
        {
            bool depOnSomething = HasNodesSelected();

            if (depOnSomething && !treeNode.Checked)
                treeNode.Checked = true;
            else if (!depOnSomething && treeNode.Checked && AutoSelection)
                treeNode.Checked = false;

            // update all dependent nodes
            foreach (Pack dp in DependentPacks)
                dp.CheckTWDepend();
        }
    }
}
