/*
 * Maps each BuildType to its default FeatureFlags and keeps the all-off set used as the starting
 * and fallback value. The entries differ only in which features are turned on. Every entry sets
 * Internal to false, because FeatureFlagsManager supplies that value from the product name.
 */
using System;
using System.Collections.Generic;

namespace CytaZo
{
    public static class FeatureFlagsRegistry
    {
        /// <summary>
        /// Also the initial value of FeatureFlagsManager.Flags, so it is what subscribers see
        /// before Initialise runs.
        /// </summary>
        public static readonly FeatureFlags FEATURE_FLAGS_ALL_OFF = new FeatureFlags(
            false, // Internal
            false, // VMC
            false, // EarlyAccess
            false, // Pinch
            false, // PinkyTouch
            false, // ResetArticulationsOnCapture
            false, // FingerSplay
            false  // StudioGloveMode
        );

        /// <summary>
        /// DEFAULT shares the same all-off instance. Because records are immutable, that sharing
        /// cannot leak changes between the two.
        /// </summary>
        private static readonly Dictionary<BuildType, FeatureFlags> Flags = new Dictionary<BuildType, FeatureFlags>
        {
            { BuildType.STEAM_VR, new FeatureFlags(
                Internal: false,
                VmcStreaming: true,
                EarlyAccess: true,
                Pinch: true,
                PinkyTouch: true,
                ResetArticulationsOnCapture: true,
                FingerSplay: false,
                StudioGloveMode: true
            ) },
            { BuildType.XR_TRAIN, new FeatureFlags(
                Internal: false,
                VmcStreaming: false,
                EarlyAccess: false,
                Pinch: false,
                PinkyTouch: false,
                ResetArticulationsOnCapture: true,
                FingerSplay: false,
                StudioGloveMode: false
            ) },
            { BuildType.XR_GAME, new FeatureFlags(
                Internal: false,
                VmcStreaming: true,
                EarlyAccess: true,
                Pinch: true,
                PinkyTouch: true,
                ResetArticulationsOnCapture: true,
                FingerSplay: false,
                StudioGloveMode: false
            ) },
            { BuildType.DEFAULT, FEATURE_FLAGS_ALL_OFF },
        };

        /// <summary>
        /// Any type without an entry, NONE for example, throws ArgumentOutOfRangeException rather
        /// than falling back to all off.
        /// </summary>
        public static FeatureFlags Get(BuildType type)
        {
            if (!Flags.TryGetValue(type, out var flags))
            {
                throw new ArgumentOutOfRangeException(nameof(type), $"No feature flags defined for {type}");
            }

            return flags;
        }
    }
}
