/*
 * Identifies a glove profile by performer id and handedness, with value equality over exactly
 * those two fields. GetHashCode combines the same two fields, so equal ids hash alike and can
 * serve as dictionary keys. The == and != operators go through Equals(object), which boxes the
 * struct on each comparison.
 */
using System;

namespace CytaZo
{
    [Serializable]
    public readonly struct ProfileId : IProfileId
    {
        public const string ToStringSeparator = "-";

        public int PerformerId { get; }
        public Handedness Handedness { get; }

        public ProfileId(int performerId, Handedness handedness)
        {
            PerformerId = performerId;
            Handedness = handedness;
        }

        /// <summary>
        /// Performer 3 with LEFT gives "3-LEFT".
        /// </summary>
        public override string ToString()
        {
            return $"{PerformerId}{ToStringSeparator}{Handedness}";
        }

        /// <summary>
        /// A boxed ProfileId of another value, null, or any other type returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not ProfileId other)
            {
                return false;
            }

            return PerformerId == other.PerformerId && Handedness == other.Handedness;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PerformerId, Handedness);
        }

        public static bool operator ==(ProfileId left, ProfileId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ProfileId left, ProfileId right)
        {
            return !(left == right);
        }
    }
}
