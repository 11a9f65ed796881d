/*
 * Holds an advertisement's display state and URL; the parameterless constructor defaults to
 * AdState.Invisible with an empty URL.
 */
namespace HLClientUpdater
{
    public class AdProgressData
    {
        public AdState State;
        public string URL;
        public AdProgressData()
        {
            State = AdState.Invisible;
            URL = "";
        }
        public AdProgressData(AdState state, string url)
        {
            State = state;
            URL = url;
        }
    }
}
