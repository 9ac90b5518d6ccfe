namespace CytaZo
{
    /// <summary>
    /// The steps a frame's capacitances can go through in CalibrationManager.
    /// </summary>
    public enum CapacitancesProcess
    {
        RAW,
        NORMALIZED,
        SMOOTHED
    }
}
