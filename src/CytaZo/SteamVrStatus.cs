/*
 * States a SteamVR status can take; Unset, value 0, is the default.
 */
namespace CytaZo
{
    public enum SteamVrStatus
    {
        Unset,
        Synced,
        PleaseRestartSteamVr,
        FailedToParseTraker,
        CannotFindSteamVrInstallationFolder
    }
}
