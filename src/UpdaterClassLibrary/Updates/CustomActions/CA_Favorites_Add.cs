/*
 * Custom action that, at the post-update event only, adds one server to the favorites group of the
 * server-browser list held by the update status.
 */
using System.Xml.Serialization;
using HLClientUpdater;

namespace UpdaterClassLibrary.Updates.CustomActions
{
	public class CA_Favorites_Add : CustomAction
	{
    [XmlAttribute]
    public string ServerName;
    [XmlAttribute]
    public string ServerAddress;
    [XmlAttribute]
    public string ServerGameDir;
    [XmlAttribute]
    public uint   AppId;

    public override void Execute(UpdateStatus updStat, CA_ExecutingEvent evt)
    {
      if (evt != CA_ExecutingEvent.PostUpdate) return;
      // InitSBServers prepares SBServers before the server is added.
      updStat.InitSBServers();

      updStat.SBServers.AddServerToGroup("favorites", ServerName, ServerAddress, ServerGameDir, 0, AppId);
    }
	}
}
