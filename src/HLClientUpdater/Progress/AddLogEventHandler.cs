/*
 * Declares a delegate type for handlers that take one string and return nothing.
 */
namespace HLClientUpdater.Progress
{
    public delegate void AddLogEventHandler(string text);
}
