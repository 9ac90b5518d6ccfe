using System;
using System.Collections.Generic;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// What the model makes of one processed frame of a glove.
    /// </summary>
    public class DataFrame
    {
        public ProfileGlove ProfileGlove => SensorData.ProfileGlove;

        public int Timecode => SensorData.Timecode;

        public GloveOrientation GloveOrientation => SensorData.GloveOrientation;

        /// <summary>
        /// The processed sensor data the frame was made from.
        /// </summary>
        public GloveSensorDataProcessed SensorData { get; }

        public ControllerInputState Controller { get; }

        public BoneTransforms BoneTransforms { get; }

        /// <summary>
        /// The sliders of the bone transforms; all zero while they are not defined.
        /// </summary>
        public SliderValues Sliders { get; }

        public DataFrame(GloveSensorDataProcessed sensorData, ControllerInputState controller, BoneTransforms boneTransforms)
        {
            SensorData = sensorData;
            Controller = controller;
            BoneTransforms = boneTransforms;
            Sliders = boneTransforms.IsDefined ? SliderCalculator.Get(boneTransforms, sensorData.ProfileGlove.Handedness) : default;
        }
    }

    /// <summary>
    /// The hand's bone rotations, in the hand's space; undefined while no finger animation is
    /// captured or played.
    /// </summary>
    public readonly struct BoneTransforms
    {
        public static readonly BoneTransforms Undefined = default;

        public bool IsDefined { get; }

        /// <summary>
        /// Every Bone when defined.
        /// </summary>
        public IReadOnlyDictionary<Bone, BoneTransform> Transforms { get; }

        public BoneTransforms(IReadOnlyDictionary<Bone, BoneTransform> transforms)
        {
            IsDefined = true;
            Transforms = transforms;
        }
    }

    public struct BoneTransform
    {
        public Quaternion Rotation;

        public BoneTransform(Quaternion rotation)
        {
            Rotation = rotation;
        }
    }

    /// <summary>
    /// The hand's sliders, 0..1 each: three bends per digit and the splays.
    /// </summary>
    [Serializable]
    public struct SliderValues
    {
        public float ThumbBend1;
        public float ThumbBend2;
        public float ThumbBend3;
        public float IndexBend1;
        public float IndexBend2;
        public float IndexBend3;
        public float MiddleBend1;
        public float MiddleBend2;
        public float MiddleBend3;
        public float RingBend1;
        public float RingBend2;
        public float RingBend3;
        public float PinkyBend1;
        public float PinkyBend2;
        public float PinkyBend3;
        public float ThumbSplay;
        public float IndexSplay;
        public float MiddleSplay;
        public float RingSplay;
        public float PinkySplay;
        public float GlobalSplay;
    }

    /// <summary>
    /// The hand joints in OpenXR's order (XR_EXT_hand_tracking): palm, wrist, then thumb to little
    /// finger, each from its base to its tip.
    /// </summary>
    public enum Bone
    {
        Palm,
        Wrist,
        ThumbMetacarpal,
        ThumbProximal,
        ThumbDistal,
        ThumbTip,
        IndexMetacarpal,
        IndexProximal,
        IndexIntermediate,
        IndexDistal,
        IndexTip,
        MiddleMetacarpal,
        MiddleProximal,
        MiddleIntermediate,
        MiddleDistal,
        MiddleTip,
        RingMetacarpal,
        RingProximal,
        RingIntermediate,
        RingDistal,
        RingTip,
        LittleMetacarpal,
        LittleProximal,
        LittleIntermediate,
        LittleDistal,
        LittleTip
    }

    public enum Digit
    {
        Thumb,
        Index,
        Middle,
        Ring,
        Little
    }
}
