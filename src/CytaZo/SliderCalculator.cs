/*
 * Converts per-bone rotations of a hand pose into normalized slider values from 0 to 1. Every
 * angle is measured the same way: a reference zero direction and rotation axis are turned by the
 * palm rotation, the bone's back direction is projected onto the plane normal to that axis, and
 * the signed angle from zero to the projection is mapped through an angle range with
 * Mathf.InverseLerp, which clamps. Right-hand splay and thumb metacarpal ranges are the left
 * ranges with both ends negated, mirroring the hand. InverseFingerSplay maps a splay slider back
 * to its angle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace CytaZo
{
    public static class SliderCalculator
    {
        /// <summary>
        /// Constant local-space directions; Vector3.back is also the bone direction GetAngle
        /// measures, so a bone rotated exactly like the palm measures 0 against each zero direction
        /// here.
        /// </summary>
        public static readonly Vector3 BEND_ZERO = Vector3.back;
        public static readonly Vector3 BEND_AXIS = Vector3.left; // MCP Joint Axis
        public static readonly Vector3 THUMB_METACARPAL_BEND_ZERO = Vector3.back;
        public static readonly Vector3 THUMB_METACARPAL_BEND_AXIS = Vector3.up; 
        public static readonly Vector3 FINGER_SPLAY_ZERO = Vector3.back;
        public static readonly Vector3 FINGER_SPLAY_AXIS = Vector3.up;
        public static readonly Vector3 THUMB_SPLAY_ZERO = Vector3.back;
        public static readonly Vector3 THUMB_SPLAY_AXIS = Vector3.left;
        
        /// <summary>
        /// Signed angles in degrees that map to slider 0 and 1 for the left hand; the ring and
        /// little ranges run downward, so for them a smaller angle gives a larger slider value.
        /// Example, left index: angle 2.665 gives (2.665 + 6.1) / 17.53 = 0.5.
        /// </summary>
        private static readonly IReadOnlyDictionary<Digit, Range> FingerToSplayRange = new Dictionary<Digit, Range>()
        {
            {Digit.Index , new Range(-6.1f, 11.43f)},
            {Digit.Middle , new Range(-0.31f, 4.82f)},
            {Digit.Ring , new Range(8.67f, -7.84f)},
            {Digit.Little , new Range(10, -17.62f)}
        };
        
        /// <summary>
        /// Used as InverseLerp(56, 1, angle) for the left hand, so 56° gives 0, 1° gives 1 and
        /// 28.5° gives 0.5; the right hand uses -56 and -1.
        /// </summary>
        private const float THUMB_METACARPAL_BEND_MAX = 1;
        private const float THUMB_METACARPAL_BEND_MIN = 56;
        /// <summary>
        /// Tolerances for ValidateDirectionsAndProjection: a squared length under 0.0001, i.e. a
        /// projection shorter than 0.01, and a dot product beyond ±0.999.
        /// </summary>
        private const float CLOSE_TO_ZERO = 0.0001f;
        private const float CLOSE_TO_ONE = 0.999f;

        /// <summary>
        /// Each listed bone must be in the dictionary, whose indexer throws for a missing key.
        /// Bends use 0..90° except the thumb proximal (0..50°) and thumb metacarpal; GlobalSplay
        /// averages the four finger splays without the thumb, so 0.2, 0.4, 0.6 and 0.8 give 0.5.
        /// </summary>
        public static SliderValues Get(IReadOnlyDictionary<Bone, BoneTransform> transform, Handedness handedness)
        {
            var palmBoneRotation = transform[Bone.Palm].Rotation;
            var thumbSplaySlider = ThumbSplaySlider(transform[Bone.ThumbMetacarpal].Rotation, palmBoneRotation);
            var indexSplaySlider = FingerSplaySlider(Digit.Index, handedness, transform[Bone.IndexProximal].Rotation, palmBoneRotation);
            var middleSplaySlider = FingerSplaySlider(Digit.Middle, handedness, transform[Bone.MiddleProximal].Rotation, palmBoneRotation);
            var ringSplaySlider = FingerSplaySlider(Digit.Ring, handedness, transform[Bone.RingProximal].Rotation, palmBoneRotation);
            var pinkySplaySlider = FingerSplaySlider(Digit.Little, handedness, transform[Bone.LittleProximal].Rotation, palmBoneRotation);
            return new SliderValues
            {
                ThumbBend1 = ThumbMetacarpalBendSlider(handedness, transform[Bone.ThumbMetacarpal].Rotation, palmBoneRotation),
                ThumbBend2 = BendSlider(transform[Bone.ThumbProximal].Rotation, palmBoneRotation, 0, 50),
                ThumbBend3 = BendSlider(transform[Bone.ThumbDistal].Rotation, palmBoneRotation, 0, 90),
                IndexBend1 = BendSlider(transform[Bone.IndexProximal].Rotation, palmBoneRotation),
                IndexBend2 = BendSlider(transform[Bone.IndexIntermediate].Rotation, palmBoneRotation),
                IndexBend3 = BendSlider(transform[Bone.IndexDistal].Rotation, palmBoneRotation),
                MiddleBend1 = BendSlider(transform[Bone.MiddleProximal].Rotation, palmBoneRotation),
                MiddleBend2 = BendSlider(transform[Bone.MiddleIntermediate].Rotation, palmBoneRotation),
                MiddleBend3 = BendSlider(transform[Bone.MiddleDistal].Rotation, palmBoneRotation),
                RingBend1 = BendSlider(transform[Bone.RingProximal].Rotation, palmBoneRotation),
                RingBend2 = BendSlider(transform[Bone.RingIntermediate].Rotation, palmBoneRotation),
                RingBend3 = BendSlider(transform[Bone.RingDistal].Rotation, palmBoneRotation),
                PinkyBend1 = BendSlider(transform[Bone.LittleProximal].Rotation, palmBoneRotation),
                PinkyBend2 = BendSlider(transform[Bone.LittleIntermediate].Rotation, palmBoneRotation),
                PinkyBend3 = BendSlider(transform[Bone.LittleDistal].Rotation, palmBoneRotation),
                ThumbSplay = thumbSplaySlider,
                IndexSplay = indexSplaySlider,
                MiddleSplay = middleSplaySlider,
                RingSplay = ringSplaySlider,
                PinkySplay = pinkySplaySlider,
                GlobalSplay = (indexSplaySlider + middleSplaySlider + ringSplaySlider + pinkySplaySlider) / 4,
            };
        }

        public static SliderValues Get(BoneTransforms transforms, Handedness handedness) => Get(transforms.Transforms, handedness);

        private static float ThumbSplaySlider(Quaternion rotation, Quaternion palmRotation)
        {
            GetRotatedBasis(palmRotation, THUMB_SPLAY_ZERO, THUMB_SPLAY_AXIS, out var zero, out var axis);
            var angle = GetAngle(rotation, zero, axis, out _, out _);
            // Range 0..33° with no handedness mirroring, so 16.5° gives 0.5 and negative angles
            // clamp to 0.
            return Mathf.InverseLerp(0, 33, angle);
        }

        private static float FingerSplaySlider(Digit digit, Handedness handedness, Quaternion rotation, Quaternion palmRotation)
        {
            GetRotatedBasis(palmRotation, FINGER_SPLAY_ZERO, FINGER_SPLAY_AXIS, out var zero, out var axis);
            var angle = GetAngle(rotation, zero, axis, out
                var currentDirection, out var currentProjection);
            var fingerSplayRange = FingerToSplayRange[digit];
            // For the right hand both ends are negated: the left index range becomes 6.1..-11.43,
            // so -2.665° still gives 0.5.
            return handedness == Handedness.LEFT ? Mathf.InverseLerp(fingerSplayRange.Min, fingerSplayRange.Max, angle) : Mathf.InverseLerp(-fingerSplayRange.Min, -fingerSplayRange.Max, angle);
        }
       
        private static float ThumbMetacarpalBendSlider(Handedness h, Quaternion rotation, Quaternion palmRotation)
        {
            GetRotatedBasis(palmRotation, THUMB_METACARPAL_BEND_ZERO, THUMB_METACARPAL_BEND_AXIS, out var zero, out var axis);
            var angle = GetAngle(rotation, zero, axis, out _, out _);
            return h == Handedness.LEFT ? Mathf.InverseLerp(THUMB_METACARPAL_BEND_MIN, THUMB_METACARPAL_BEND_MAX, angle) : Mathf.InverseLerp(-THUMB_METACARPAL_BEND_MIN, -THUMB_METACARPAL_BEND_MAX, angle);
        }

        private static float BendSlider(Quaternion currentRotation, Quaternion palmRotation, float minAngle=0, float maxAngle=90)
        {
            var angle = BendAngle(currentRotation, palmRotation, BEND_ZERO, BEND_AXIS, out _, out _, out _, out _);
            // With the default 0..90 range, 45° gives 0.5, and bends past 90° or below 0° clamp to
            // 1 or 0.
            return Mathf.InverseLerp(minAngle, maxAngle, angle);
        }

        /// <summary>
        /// Same measurement as the bend sliders, but it also returns the rotated basis and the bone
        /// direction with its projection through the out parameters.
        /// </summary>
        public static float BendAngle(Quaternion rotation, Quaternion palmRotation, Vector3 zeroDirection, Vector3 axisDirection, out Vector3 zero, out Vector3 axis, out Vector3 currentDirection, out Vector3 currentProjection)
        {
            GetRotatedBasis(palmRotation, zeroDirection, axisDirection, out zero,  out axis);
            return GetAngle(rotation, zero, axis, out  currentDirection,  out  currentProjection);
        }
        
        private static void GetRotatedBasis(Quaternion palmRotation,
            Vector3 zeroInput, Vector3 axisInput, 
            out Vector3 zero, out Vector3 axis)
        {
            // The same rotation turns both vectors, so the angle between them, and so their dot
            // product, stays as in the local constants.
            zero = palmRotation * zeroInput;
            axis = palmRotation * axisInput;
        }

        public static float GetAngle(Quaternion rotation, Vector3 zeroDirection, Vector3 axisOfRotation, out Vector3 currentDirection, out Vector3 currentProjection)
        {
            // The bone's local back direction stands for where it points; after projection only
            // its part around the axis counts.
            currentDirection = rotation * Vector3.back;
            currentProjection = Vector3.ProjectOnPlane(currentDirection, axisOfRotation);

            ValidateDirectionsAndProjection(zeroDirection, axisOfRotation, currentProjection);

            // The result lies in -180..180 degrees, its sign set by the direction of the axis.
            return Vector3.SignedAngle(zeroDirection, currentProjection, axisOfRotation);
        }

        private static void ValidateDirectionsAndProjection(Vector3 zeroDirection, Vector3 axisOfRotation, Vector3 currentProjection)
        {
            // Only a near-zero projection, meaning the bone points almost along the axis, leads to
            // the parallel check; otherwise nothing is tested.
            if (currentProjection.sqrMagnitude >= CLOSE_TO_ZERO) return;

            // Throws only when zero also lies within the tolerance of ±axis. For the constant
            // pairs in this class the dot product is 0, since both are turned by the same palm
            // rotation, so this can only fire for other directions passed to the public BendAngle
            // or GetAngle.
            if (Vector3.Dot(zeroDirection, axisOfRotation) > CLOSE_TO_ONE ||
                Vector3.Dot(zeroDirection, axisOfRotation) < -CLOSE_TO_ONE)
                throw new Exception("zeroDirection and axisOfRotation are parallel. Angle is ill-defined");
        }

        /// <summary>
        /// Inverse of FingerSplaySlider for an in-range angle, using the same mirrored range;
        /// Mathf.Lerp clamps the slider to 0..1, so left index 0.5 returns 2.665 and 1.5 returns
        /// 11.43.
        /// </summary>
        public static float InverseFingerSplay(Digit digit, Handedness handedness, float sliderValue)
        {
            var fingerSplayRange = FingerToSplayRange[digit];
            return handedness == Handedness.LEFT ? Mathf.Lerp(fingerSplayRange.Min, fingerSplayRange.Max, sliderValue) : Mathf.Lerp(-fingerSplayRange.Min, -fingerSplayRange.Max, sliderValue);
        }
    }
}
