/*
 * Converts Handedness to and from the lowercase "left"/"right" strings. FromString is lenient and
 * maps any other text to UNKNOWN. The two extension methods are strict and throw for anything but
 * LEFT or RIGHT.
 */
using System;

namespace CytaZo
{
    public static class HandednessExtensions
    {
        /// <summary>
        /// Comparison ignores case, so "LEFT" and "Left" both give LEFT. A null argument throws at
        /// ToLower.
        /// </summary>
        public static Handedness FromString(string handedness)
        {
            return handedness.ToLower() switch
            {
                "left" => Handedness.LEFT,
                "right" => Handedness.RIGHT,
                _ => Handedness.UNKNOWN
            };
        }

        /// <summary>
        /// LEFT and RIGHT swap; UNKNOWN has no opposite and throws.
        /// </summary>
        public static Handedness GetOppositeHand(this Handedness handedness)
        {
            return handedness switch
            {
                Handedness.LEFT => Handedness.RIGHT,
                Handedness.RIGHT => Handedness.LEFT,
                _ => throw new ArgumentOutOfRangeException(nameof(handedness), handedness, null)
            };
        }

        /// <summary>
        /// The reverse of FromString for the two known hands, so a round trip through both methods
        /// keeps LEFT and RIGHT.
        /// </summary>
        public static string ToOpenGloveString(this Handedness handedness)
        {
            return handedness switch
            {
                Handedness.LEFT => "left",
                Handedness.RIGHT => "right",
                _ => throw new ArgumentOutOfRangeException(nameof(handedness), handedness, null)
            };
        }
    }
}
