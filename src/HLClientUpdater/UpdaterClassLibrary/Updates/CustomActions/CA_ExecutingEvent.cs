/*
 * The points at which a custom action may be run; the actions shown act only on PostUpdate.
 */
namespace HLClientUpdater.UpdaterClassLibrary.Updates.CustomActions
{
    public enum CA_ExecutingEvent
    {
        PostUpdate,
        PostCheck
    }
}
