namespace CytaZo
{
    /// <summary>
    /// The kind of device tracking the hand; sent to the runtime as an int.
    /// </summary>
    public enum OpenXrTrackerSource
    {
        CONTROLLER,
        TRACKER
    }
}
