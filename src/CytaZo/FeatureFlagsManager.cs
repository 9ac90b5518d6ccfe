/*
 * Holds the app-wide feature flags in a static BehaviorSubject and publishes a new FeatureFlags
 * value whenever they change. Initialise derives the starting set from Application.productName. It
 * marks the build internal if the name contains "INTERNAL" in any case, picks the BuildType whose
 * product name is a substring, then takes that type's registry flags with Internal overridden.
 * While the component is enabled, each settings-panel toggle is routed to a setter. Each setter
 * copies the current value with one field changed, so changes build on whatever was last
 * published.
 */
using System;
using System.Linq;
using R3;
using UnityEngine;

namespace CytaZo
{
    public class FeatureFlagsManager : MonoBehaviour
    {
        string _productName;
        CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Static and shared by every instance. It starts all off, so subscribers get a value
        /// before Initialise runs and receive the build's set when it does.
        /// </summary>
        public static BehaviorSubject<FeatureFlags> Flags = new BehaviorSubject<FeatureFlags>(FeatureFlagsRegistry.FEATURE_FLAGS_ALL_OFF);

        public static bool IS_INTERNAL { get; private set; }

        public static BuildType BuildType { get; private set; }

        public void Initialise()
        {
            _productName = Application.productName;
            Debug.Log("Product name is " + _productName);

            // Upper-casing makes the test case-insensitive, so a name such as "XR Game internal"
            // also counts as internal.
            if (_productName.ToUpper().Contains("INTERNAL"))
            {
                Debug.Log("This is an internal build");
                IS_INTERNAL = true;
            }

            // Substring match: "XR Game Internal" contains "XR Game" and yields XR_GAME. When
            // nothing matches, FirstOrDefault returns a default pair, and its Key is what gets
            // compared with NONE below.
            BuildType = ProductNames.ProductNamesByType.FirstOrDefault(x => _productName.Contains(x.Value)).Key;
            if (BuildType == BuildType.NONE)
            {
                var expectedProductNamesString = string.Join(",", ProductNames.ProductNamesByType.Values);
                throw new Exception($"Unexpected product name {_productName}, does not match any of {expectedProductNamesString}");
            }

            Debug.Log($"Build type is {BuildType}");

            // The registry entries all set Internal to false; the value found from the product
            // name replaces it here.
            var flags = FeatureFlagsRegistry.Get(BuildType) with { Internal = IS_INTERNAL };
            Debug.Log($"The feature flags are {flags}");

            Flags.OnNext(flags);
        }

        void OnEnable()
        {
            // A fresh composite is built on each enable because OnDisable disposes the previous
            // one, and a disposed composite cannot hold new subscriptions.
            _subscriptions = new CompositeDisposable
            {
                SettingsPanel.OnVmcFeatureFlagChanged.Subscribe(SetVmcStreamingFlag),
                SettingsPanel.OnEarlyAccessFlagChanged.Subscribe(SetEarlyAccessFlag),
                SettingsPanel.OnPinchFlagChanged.Subscribe(SetPinchFlag),
                SettingsPanel.OnPinkyTouchFlagChanged.Subscribe(SetPinkyTouchFlag),
                SettingsPanel.OnInternalFlagChanged.Subscribe(SetInternalFlag),
                SettingsPanel.OnResetArticulationsOnCaptureFlagChanged.Subscribe(SetResetArticulationsOnCaptureFlag),
                SettingsPanel.OnFingerSplayFlagChanged.Subscribe(SetFingerSplayFlag),
                SettingsPanel.OnStudioModeFlagChanged.Subscribe(SetStudioModeFlag)
            };
        }

        void OnDisable()
        {
            _subscriptions?.Dispose();
        }

        /// <summary>
        /// Replaces the whole set at once, unlike the single-field setters below.
        /// </summary>
        public void SetFeatureFlags(FeatureFlags flags)
        {
            Debug.Log($"Setting feature flags to {flags}");
            Flags.OnNext(flags);
        }

        public void SetVmcStreamingFlag(bool flag)
        {
            Debug.Log($"Setting VmcStreaming flag to {flag}");
            // Reads Flags.Value at call time, so two toggles in a row both survive: each copy
            // starts from the other's result.
            Flags.OnNext(Flags.Value with { VmcStreaming = flag });
        }

        public void SetEarlyAccessFlag(bool flag)
        {
            Debug.Log($"Setting EarlyAccess flag to {flag}");
            Flags.OnNext(Flags.Value with { EarlyAccess = flag });
        }

        public void SetPinchFlag(bool flag)
        {
            Debug.Log($"Setting Pinch flag to {flag}");
            Flags.OnNext(Flags.Value with { Pinch = flag });
        }

        public void SetPinkyTouchFlag(bool flag)
        {
            Debug.Log($"Setting PinkyTouch flag to {flag}");
            Flags.OnNext(Flags.Value with { PinkyTouch = flag });
        }

        public void SetInternalFlag(bool flag)
        {
            Debug.Log($"Setting Internal flag to {flag}");
            Flags.OnNext(Flags.Value with { Internal = flag });
        }

        public void SetResetArticulationsOnCaptureFlag(bool flag)
        {
            Debug.Log($"Setting ResetArticulationsOnCapture flag to {flag}");
            Flags.OnNext(Flags.Value with { ResetArticulationsOnCapture = flag });
        }

        public void SetFingerSplayFlag(bool flag)
        {
            Debug.Log($"Setting FingerSplay flag to {flag}");
            Flags.OnNext(Flags.Value with { FingerSplay = flag });
        }

        public void SetStudioModeFlag(bool flag)
        {
            Debug.Log($"Setting StudioGloveMode flag to {flag}");
            Flags.OnNext(Flags.Value with { StudioGloveMode = flag });
        }
    }
}
