namespace UpdaterClassLibrary.Updates.CustomActions
{
    /// <summary>
    /// PostUpdate is 0, so it is also the value of default(CA_ExecutingEvent).
    /// </summary>
    public enum CA_ExecutingEvent
    {
        PostUpdate = 0, // Standard event, performed when update
        PostCheck = 1 // Alternative event, optional, performed when check
    }
}
