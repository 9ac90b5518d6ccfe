namespace CytaZo
{
    /// <summary>
    /// NONE must stay the default value: FeatureFlagsManager reads it as "no product name matched".
    /// </summary>
    public enum BuildType
    {
        NONE,
        STEAM_VR,
        XR_TRAIN,
        XR_GAME,
        DEFAULT
    }
}
