/*
 * Gives each hand's tracker make and the overall SteamVR status.
 */
namespace CytaZo
{
    public interface ITrackerState
    {
        TrackerMake GetTracker(Handedness h);

        SteamVrStatus GetSteamVrStatus();
    }
}
