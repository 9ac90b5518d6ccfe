/*
 * Mutable value holding the SteamVR status and each hand's tracker make, read through
 * ITrackerState; GetTracker throws for any handedness other than LEFT or RIGHT, and the readonly
 * members leave the struct unchanged.
 */
using System;

namespace CytaZo
{
    public struct TrackerState : ITrackerState
    {
        public SteamVrStatus SteamVrStatus;
        public TrackerMake LeftTracker;
        public TrackerMake RightTracker;

        public TrackerState(SteamVrStatus steamVrStatus, TrackerMake leftTracker, TrackerMake rightTracker)
        {
            SteamVrStatus = steamVrStatus;
            LeftTracker = leftTracker;
            RightTracker = rightTracker;
        }
        
        public readonly TrackerMake GetTracker(Handedness h)
        {
            return h switch
            {
                Handedness.LEFT => LeftTracker,
                Handedness.RIGHT => RightTracker,
                _ => throw new Exception($"Unexpected handedness: {h}")
            };
        }

        public readonly SteamVrStatus GetSteamVrStatus()
        {
            return SteamVrStatus;
        }
    }

}
