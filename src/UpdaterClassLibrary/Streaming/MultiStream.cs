/*
 * Defines a public class whose only member is an empty parameterless constructor.
 */
namespace UpdaterClassLibrary.Streaming
{
    public class MultiStream
    {
        public MultiStream()
        {
        }
    }
}
