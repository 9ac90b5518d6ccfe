namespace CytaZo
{
    /// <summary>
    /// Values run from 0 without gaps, because TrackerDropdown casts choice indexes to makes.
    /// </summary>
    public enum TrackerMake
    {
        Tundra,
        Custom
    }
}
