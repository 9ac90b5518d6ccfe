namespace CytaZo
{
    /// <summary>
    /// Where the tracker sits on the glove; sent to the runtime as an int.
    /// </summary>
    public enum OpenXrTrackerLocation
    {
        PALM,
        WRIST
    }
}
