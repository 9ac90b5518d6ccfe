/*
 * Merges haptic events from three static sources and rescales each one into the configured
 * amplitude and duration range.
 */
using System;
using System.Linq;
using R3;
using UnityEngine;

namespace CytaZo
{
    public class HapticsProcessing : MonoBehaviour
    {
        [SerializeField] public float MaxAmplitude;
        [SerializeField] public float MinAmplitude;
        [SerializeField] public float MinDuration;

        /// <summary>
        /// Each read of this property builds a new merged pipeline.
        /// </summary>
        public Observable<HapticFeedback> HapticsUpdated =>
            Observable
                .Merge(
                    OpenXrOscServer.HapticsUpdated,
                    OpenGloveLink.HapticsUpdated,
                    HapticRealTimePlayback.HapticsUpdated
                )
                .Select((h) => ProcessHaptics(h));

        private HapticFeedback ProcessHaptics(HapticFeedback haptic)
        {
            // Amplitude maps onto Min..Max and is capped at Max. With Min 20 and Max 200, an input
            // of 100 gives 20+100*180/200 = 110, and 255 gives 249.5, which is capped to 200. The
            // byte cast drops fractions, and the duration is raised to at least MinDuration.
            return new HapticFeedback(
                haptic.Handedness,
                (byte)Math.Min(MaxAmplitude, MinAmplitude + haptic.Amplitude * (MaxAmplitude - MinAmplitude) / MaxAmplitude),
                Mathf.Max(MinDuration, haptic.Duration)
            );
        }
    }
}
