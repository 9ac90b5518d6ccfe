using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// The reference finger animation of each label: what a preview plays and what an animation
    /// capture learns to reproduce. The hand's animation art is not in the project; these are plain
    /// placeholders: "Basic" closes every finger from open to a fist, "Splay" spreads them. Rotations
    /// are in the hand's space with the palm at identity, measured as SliderCalculator measures them.
    /// </summary>
    public static class ReferenceAnimations
    {
        public const string BASIC = "Basic";
        public const string SPLAY = "Splay";

        public static readonly IReadOnlyList<string> Labels = new[] { BASIC, SPLAY };

        private const float FINGER_BEND_DEGREES = 90;
        private const float THUMB_PROXIMAL_BEND_DEGREES = 50;
        private const float THUMB_OPEN_DEGREES = 56;
        private const float THUMB_CLOSED_DEGREES = 1;
        private const float THUMB_SPLAY_DEGREES = 33;

        private static readonly Digit[] Fingers = { Digit.Index, Digit.Middle, Digit.Ring, Digit.Little };

        public static bool Has(string label) => Labels.Contains(label);

        /// <summary>
        /// Every bone's rotation at a point of the animation, progress 0..1.
        /// </summary>
        public static Dictionary<Bone, Quaternion> Sample(string label, Handedness handedness, float progress)
        {
            progress = Mathf.Clamp(progress, 0f, 1f);
            var rotations = Enum.GetValues(typeof(Bone)).Cast<Bone>().ToDictionary(bone => bone, _ => Quaternion.identity);
            // The thumb's metacarpal bends around the palm's up axis, mirrored for the right hand.
            var side = handedness == Handedness.RIGHT ? -1 : 1;
            switch (label)
            {
                case BASIC:
                    rotations[Bone.ThumbMetacarpal] = Quaternion.AngleAxis(side * Mathf.Lerp(THUMB_OPEN_DEGREES, THUMB_CLOSED_DEGREES, progress), Vector3.up);
                    rotations[Bone.ThumbProximal] = Quaternion.AngleAxis(THUMB_PROXIMAL_BEND_DEGREES * progress, SliderCalculator.BEND_AXIS);
                    rotations[Bone.ThumbDistal] = Quaternion.AngleAxis(FINGER_BEND_DEGREES * progress, SliderCalculator.BEND_AXIS);
                    rotations[Bone.ThumbTip] = rotations[Bone.ThumbDistal];
                    foreach (var finger in Fingers)
                    {
                        // Every bone past the metacarpal bends, so each bend slider follows progress.
                        foreach (var bone in Digits.Bones[finger].Skip(1))
                        {
                            rotations[bone] = Quaternion.AngleAxis(FINGER_BEND_DEGREES * progress, SliderCalculator.BEND_AXIS);
                        }
                    }
                    break;
                case SPLAY:
                    rotations[Bone.ThumbMetacarpal] = Quaternion.AngleAxis(THUMB_SPLAY_DEGREES * progress, SliderCalculator.THUMB_SPLAY_AXIS);
                    foreach (var finger in Fingers)
                    {
                        var splay = Quaternion.AngleAxis(SliderCalculator.InverseFingerSplay(finger, handedness, progress), SliderCalculator.FINGER_SPLAY_AXIS);
                        foreach (var bone in Digits.Bones[finger].Skip(1))
                        {
                            rotations[bone] = splay;
                        }
                    }
                    break;
                default:
                    throw new ArgumentException($"No reference animation for {label}");
            }
            return rotations;
        }
    }
}
