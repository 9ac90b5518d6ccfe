/*
 * Builds the settings window: Bluetooth pairing, connection mode with per-mode tracker options,
 * joystick path, analytics and training-data toggles, internal feature-flag toggles, and model
 * reset buttons. The panel and its listeners communicate through static members. User changes are
 * published on static subjects and events, and any code can open or close the panel through
 * SetOpenSettings. Each instance subscribes to that delegate in its constructor and unsubscribes
 * in Dispose. Views follow live state through R3 subscriptions that are kept until Dispose, and
 * the panel ends Build hidden.
 */
using System;
using System.Runtime.InteropServices;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class SettingsPanel : WindowPanel
    {
        /// <summary>
        /// Receives the model types to reset; the section built with no types passes an empty
        /// array.
        /// </summary>
        public delegate void TargetModelToReset(params ModelId.Type[] targetTypes);

        /// <summary>
        /// Static, so handlers attached here receive reset requests from any panel instance.
        /// </summary>
        public static event TargetModelToReset ResetModel;
        /// <summary>
        /// Static delegate to which every live panel adds its SetIsOpen, so one call opens or
        /// closes all of them.
        /// </summary>
        public static Action<bool> SetOpenSettings;
        public static event Action<ConnectionMode> OnConnectionModeChanged;
        public static R3.Subject<bool> OnAnalyticsToggleChanged = new();
        public static R3.Subject<bool> OnVmcFeatureFlagChanged = new();
        public static R3.Subject<bool> OnEarlyAccessFlagChanged = new();
        public static R3.Subject<bool> OnPinchFlagChanged = new();
        public static R3.Subject<bool> OnPinkyTouchFlagChanged = new();
        public static R3.Subject<bool> OnInternalFlagChanged = new();
        public static R3.Subject<bool> OnResetArticulationsOnCaptureFlagChanged = new();
        public static R3.Subject<bool> OnFingerSplayFlagChanged = new();
        public static R3.Subject<bool> OnStudioModeFlagChanged = new();
        /// <summary>
        /// Serves the Save Training Data toggle as both its source of values and the sink for its
        /// changes.
        /// </summary>
        public static R3.Subject<bool> ShouldSaveTrainingData = new();
        public static R3.Subject<bool> ShouldSaveQueryData = new();

        // Starts open, so the SetIsOpen(false) at the end of Build hides the panel.
        private bool _isOpen = true;

        private readonly IDisposable _isRealitySupportedSubscription;
        private readonly CompositeDisposable _subscriptions = new();

        public SettingsPanel() : base(true, true)
        {
            AddToClassList("settings-panel");
            _title.text = LocalizeText.Get("Settings");
            _icon.AddToClassList("icon-settings");

            // Reality gloves pair over Bluetooth. In studio glove mode the gloves come through the
            // hand-tracking server, so there is nothing to pair.
            var bleDevices = ElementFactory.Create("settings-section");
            bleDevices.Add(new BluetoothDeviceDropdown(Handedness.LEFT));
            bleDevices.Add(new BluetoothDeviceDropdown(Handedness.RIGHT));
            // Shows the pairing section only outside studio glove mode; DistinctUntilChanged
            // re-applies the display only when that answer changes.
            _isRealitySupportedSubscription = FeatureFlagsManager.Flags
                .Select(flags => !flags.StudioGloveMode)
                .DistinctUntilChanged()
                .Subscribe(bleDevices.SetDisplay);

            Build(bleDevices);
            // Added after Build, so the closing call at the end of Build goes straight to
            // SetIsOpen and not through this delegate.
            SetOpenSettings += SetIsOpen;
        }

        private VisualElement GenerateResetSection(
            string labelText,
            params ModelId.Type[] targetTypes
        )
        {
            var sectionContainer = ElementFactory.Create<VisualElement>("settings-option");

            var label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get(labelText);
            sectionContainer.Add(label);

            // Clicking raises ResetModel with the types captured for this section; if no handler
            // is attached, nothing happens.
            var trashButton = new UiButton(
                labelText,
                onClick: () => ResetModel?.Invoke(targetTypes),
                "icon-trash",
                UiButton.ToggleMode.NO_TOGGLE,
                0.75f
            );

            trashButton.AddToClassList("self-center");
            trashButton.AddToClassList("danger");
            sectionContainer.Add(trashButton);

            return sectionContainer;
        }

        private void SetIsOpen(bool isOpen)
        {
            // A call with the current value is ignored, so the display changes only on a real
            // change of state.
            if (_isOpen == isOpen)
            {
                return;
            }

            _isOpen = isOpen;
            this.SetDisplay(isOpen);
        }

        /// <summary>
        /// Drops the pairing and connection-mode subscriptions and detaches from the static
        /// open/close delegate before the base cleanup runs.
        /// </summary>
        public void Dispose()
        {
            _isRealitySupportedSubscription?.Dispose();
            _subscriptions.Dispose();
            SetOpenSettings -= SetIsOpen;
            base.Dispose();
        }

        /// <summary>
        /// Groups the settings container so that the static helpers can add rows to it through one
        /// by-ref argument.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Fields
        {
            public VisualElement settingsContainer;
        }

        private void Build(VisualElement bleDevices)
        {
            var fields = new Fields { settingsContainer = ElementFactory.Create("settings-container") };
            _bodyContent.Add(fields.settingsContainer);

            fields.settingsContainer.Add(bleDevices);
            CreateDivider(ref fields);

            var connectionMode = ElementFactory.Create("direction-row", "settings-option");
            var connectionModeLabel = ElementFactory.Create<Label>("ss-label", "settings-label");
            connectionModeLabel.text = LocalizeText.Get("Connection Mode");
            connectionMode.Add(connectionModeLabel);
            var connectionModeSelection = new DropdownField { focusable = false };
            // The choices are the enum names, so the value-changed handler can parse the chosen
            // text back into a ConnectionMode.
            foreach (ConnectionMode mode in Enum.GetValues(typeof(ConnectionMode)))
            {
                connectionModeSelection.choices.Add(mode.ToString());
            }
            // Only user edits reach this handler; updates from the connection manager below use
            // SetValueWithoutNotify and do not raise the event again.
            connectionModeSelection.RegisterValueChangedCallback(evt =>
                OnConnectionModeChanged?.Invoke(Enum.Parse<ConnectionMode>(evt.newValue)));
            connectionMode.Add(connectionModeSelection);
            fields.settingsContainer.Add(connectionMode);

            // Each output mode has its own tracker settings; only the current mode's are shown.
            var steamVrTrackers = ElementFactory.Create("settings-section");
            steamVrTrackers.Add(new TrackerDropdown(Handedness.LEFT));
            steamVrTrackers.Add(new TrackerDropdown(Handedness.RIGHT));
            fields.settingsContainer.Add(steamVrTrackers);
            var openXrTrackers = ElementFactory.Create("settings-section");
            openXrTrackers.Add(new OpenXrTrackerOptions(Handedness.LEFT));
            openXrTrackers.Add(new OpenXrTrackerOptions(Handedness.RIGHT));
            fields.settingsContainer.Add(openXrTrackers);
            // Keeps the dropdown in step with the current mode and shows only the tracker section
            // for STEAMVR or OPENXR; any other mode hides both sections.
            ConnectionManager.CurrentConnectionMode.Subscribe(mode =>
            {
                connectionModeSelection.SetValueWithoutNotify(mode.ToString());
                steamVrTrackers.SetDisplay(mode == ConnectionMode.STEAMVR);
                openXrTrackers.SetDisplay(mode == ConnectionMode.OPENXR);
            }).AddTo(_subscriptions);
            CreateDivider(ref fields);

            fields.settingsContainer.Add(new JoystickPathDropdown());
            CreateDivider(ref fields);

            fields.settingsContainer.Add(new SettingsToggle("Share Anonymous Usage Data", AnalyticsManager.AnalyticsOptIn, OnAnalyticsToggleChanged.OnNext));
            // The same subject feeds this toggle and takes its changes. A click publishes the new
            // value, the subject echoes it back, and UpdateToggle finds that the value already
            // matches and does nothing.
            fields.settingsContainer.Add(new SettingsToggle("Save Training Data", ShouldSaveTrainingData, ShouldSaveTrainingData.OnNext));

            // Read once while building: the internal toggles exist only if the flag was already on
            // when the panel was made, and turning it off later leaves them in place.
            if (FeatureFlagsManager.Flags.Value.Internal)
            {
                CreateDivider(ref fields);
                AddFlagToggle(ref fields, "Internal", flags => flags.Internal, OnInternalFlagChanged);
                AddFlagToggle(ref fields, "VMC Streaming", flags => flags.VmcStreaming, OnVmcFeatureFlagChanged);
                AddFlagToggle(ref fields, "Early Access", flags => flags.EarlyAccess, OnEarlyAccessFlagChanged);
                AddFlagToggle(ref fields, "Pinch", flags => flags.Pinch, OnPinchFlagChanged);
                AddFlagToggle(ref fields, "Pinky Touch", flags => flags.PinkyTouch, OnPinkyTouchFlagChanged);
                AddFlagToggle(ref fields, "Reset Articulations On Capture", flags => flags.ResetArticulationsOnCapture, OnResetArticulationsOnCaptureFlagChanged);
                AddFlagToggle(ref fields, "Finger Splay", flags => flags.FingerSplay, OnFingerSplayFlagChanged);
                AddFlagToggle(ref fields, "Studio Glove Mode", flags => flags.StudioGloveMode, OnStudioModeFlagChanged);
            }

            CreateDivider(ref fields);
            fields.settingsContainer.Add(GenerateResetSection("Reset Bindings", ModelId.Type.GESTURE, ModelId.Type.JOYSTICK));
            fields.settingsContainer.Add(GenerateResetSection("Reset Animation", ModelId.Type.ARTICULATION_BENDS));
            // Passes no types, so ResetModel receives an empty array.
            fields.settingsContainer.Add(GenerateResetSection("Reset All"));

            _footerContent.Add(new UiButton(LocalizeText.Get("Close"), () => SetIsOpen(false), "icon-cross"));

            SetIsOpen(false);
        }

        /// <summary>
        /// The toggle shows the flag's current value and publishes the user's change on its subject.
        /// </summary>
        private static void AddFlagToggle(ref Fields fields, string label, Func<FeatureFlags, bool> flag, R3.Subject<bool> flagChanged)
        {
            // Maps Flags through the selector so the toggle follows that single flag; user changes
            // go to the given subject, not into Flags directly.
            fields.settingsContainer.Add(new SettingsToggle(label, FeatureFlagsManager.Flags.Select(flag), flagChanged.OnNext));
        }

        private static void CreateDivider(ref Fields fields)
        {
            var divider = new HorizontalDivider(2, 41.0f / 255.0f, 164.0f / 255.0f, 221.0f / 255.0f, 0.05f);
            divider.AddToClassList("margin-vertical-full");
            fields.settingsContainer.Add(divider);
        }
    }
}
