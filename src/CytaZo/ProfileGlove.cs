using System;
using Newtonsoft.Json;

namespace CytaZo
{
    /// <summary>
    /// A glove worn by a performer's hand. Two instances are equal when profile, glove id and
    /// revision match, so it works as a dictionary key and survives a JSON round trip.
    /// </summary>
    [Serializable]
    public class ProfileGlove : IEquatable<ProfileGlove>
    {
        /// <summary>
        /// The gloves the panels show before a real glove appears.
        /// </summary>
        public static readonly ProfileGlove LeftDefault = Build(0, Handedness.LEFT, "Default", GloveRevision.REALITY);
        public static readonly ProfileGlove RightDefault = Build(0, Handedness.RIGHT, "Default", GloveRevision.REALITY);

        public ProfileId ProfileId { get; }

        [JsonIgnore]
        public Handedness Handedness => ProfileId.Handedness;

        public string GloveId { get; }

        public GloveRevision Revision { get; }

        [JsonConstructor]
        public ProfileGlove(ProfileId profileId, string gloveId, GloveRevision revision)
        {
            ProfileId = profileId;
            GloveId = gloveId;
            Revision = revision;
        }

        public static ProfileGlove Build(int performerId, Handedness handedness, string name, GloveRevision revision)
        {
            return new ProfileGlove(new ProfileId(performerId, handedness), name, revision);
        }

        public bool Equals(ProfileGlove other)
        {
            if (other is null)
            {
                return false;
            }

            return ProfileId == other.ProfileId && GloveId == other.GloveId && Revision == other.Revision;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProfileGlove);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ProfileId, GloveId, Revision);
        }

        public static bool operator ==(ProfileGlove left, ProfileGlove right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ProfileGlove left, ProfileGlove right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Example: "0-LEFT-Reality Glove (L)-REALITY".
            return $"{ProfileId}{ProfileId.ToStringSeparator}{GloveId}{ProfileId.ToStringSeparator}{Revision}";
        }
    }
}
