/*
 * Static lookup tables for the bones of each hand digit. Bones gives each digit's chain in order
 * from metacarpal out to tip. The thumb has four bones and no intermediate, so its list is one
 * shorter than the other four digits' lists. Tips gives only the last bone of each chain.
 */
using System.Collections.Generic;

namespace CytaZo
{
    public static class Digits
    {
        /// <summary>
        /// Each list runs from the palm outwards, so index 0 is the metacarpal and the last index
        /// is the tip, which is the same bone that Tips holds for that digit.
        /// </summary>
        public static readonly IReadOnlyDictionary<Digit, List<Bone>> Bones = new Dictionary<Digit, List<Bone>>
        {
            {
                Digit.Thumb,
                new List<Bone> { Bone.ThumbMetacarpal, Bone.ThumbProximal, Bone.ThumbDistal, Bone.ThumbTip }
            },
            {
                Digit.Index,
                new List<Bone>
                {
                    Bone.IndexMetacarpal, Bone.IndexProximal, Bone.IndexIntermediate, Bone.IndexDistal, Bone.IndexTip
                }
            },
            {
                Digit.Middle,
                new List<Bone>
                {
                    Bone.MiddleMetacarpal, Bone.MiddleProximal, Bone.MiddleIntermediate, Bone.MiddleDistal, Bone.MiddleTip
                }
            },
            {
                Digit.Ring,
                new List<Bone>
                {
                    Bone.RingMetacarpal, Bone.RingProximal, Bone.RingIntermediate, Bone.RingDistal, Bone.RingTip
                }
            },
            {
                Digit.Little,
                new List<Bone>
                {
                    Bone.LittleMetacarpal, Bone.LittleProximal, Bone.LittleIntermediate, Bone.LittleDistal, Bone.LittleTip
                }
            }
        };

        /// <summary>
        /// Duplicates the last element of each Bones list, so a tip can be found without walking
        /// the chain.
        /// </summary>
        public static readonly IReadOnlyDictionary<Digit, Bone> Tips = new Dictionary<Digit, Bone>
        {
            { Digit.Thumb, Bone.ThumbTip },
            { Digit.Index, Bone.IndexTip },
            { Digit.Middle, Bone.MiddleTip },
            { Digit.Ring, Bone.RingTip },
            { Digit.Little, Bone.LittleTip }
        };
    }
}
