/*
 * Two tracker classes with fixed values 2 and 3, not starting at 0.
 */
namespace CytaZo
{
    public enum TrackerClass
    {
        Controller = 2,
        Tracker = 3,
    }
}
