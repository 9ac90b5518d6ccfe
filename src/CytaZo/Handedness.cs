namespace CytaZo
{
    /// <summary>
    /// The values are sent as ints over OSC, so LEFT is 1 and RIGHT is 2.
    /// </summary>
    public enum Handedness
    {
        UNKNOWN = 0,
        LEFT = 1,
        RIGHT = 2
    }
}
