/*
 * Shared values; BOTH_HANDS holds left first, then right.
 */
namespace CytaZo
{
    public static class Constants
    {
        public static readonly Handedness[] BOTH_HANDS = { Handedness.LEFT, Handedness.RIGHT };
    }
}
