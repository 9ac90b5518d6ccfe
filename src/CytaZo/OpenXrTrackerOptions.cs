/*
 * Per-hand OpenXR tracker settings. The element subscribes to OpenXrTrackerManager's state for its
 * hand and redraws from it. It reports the user's choices only through the static subjects and
 * events, and does not change state itself. Dropdown choices are the enum names, in declaration
 * order, and a pick is parsed back into the enum. The calibrate button chooses start or cancel
 * from the manager's current state at click time. Detaching from the panel disposes the element,
 * which ends the subscription and removes its callbacks.
 */
using System;
using R3;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// The OpenXR twin of TrackerDropdown for one hand: where the tracker sits on the glove, what
    /// kind of device it is, and a button that starts or cancels offset calibration.
    /// </summary>
    public class OpenXrTrackerOptions : VisualElement, IDisposable
    {
        /// <summary>
        /// Static, so OpenXrTrackerManager listens to every hand's options in one place.
        /// </summary>
        public static readonly Subject<(Handedness handedness, OpenXrTrackerLocation location)> LocationUpdated = new();
        /// <summary>
        /// Carries the hand with the newly chosen source, in the same way LocationUpdated carries
        /// the location.
        /// </summary>
        public static readonly Subject<(Handedness handedness, OpenXrTrackerSource source)> SourceUpdated = new();
        /// <summary>
        /// Raised with the hand whose button was clicked. With no subscriber, the click does
        /// nothing.
        /// </summary>
        public static event Action<Handedness> StartCalibration;
        public static event Action<Handedness> CancelCalibration;

        private readonly Handedness _handedness;
        private readonly DropdownField _locationSelection;
        private readonly DropdownField _sourceSelection;
        private readonly UiButton _calibrateButton;
        private readonly ProgressBar _calibrationProgressBar;
        /// <summary>
        /// Both labels are localized once, when the element is built.
        /// </summary>
        private readonly string _calibrationButtonText = LocalizeText.Get("Calibrate Offsets");
        private readonly string _cancelText = LocalizeText.Get("Cancel");
        /// <summary>
        /// The subscription to the manager's state for this hand, ended in Dispose.
        /// </summary>
        private readonly IDisposable _subscription;

        public OpenXrTrackerOptions(Handedness handedness)
        {
            _handedness = handedness;
            AddToClassList("settings-option");

            var title = ElementFactory.Create<Label>("ss-label", "settings-label");
            title.text = LocalizeText.Get(handedness) + " " + LocalizeText.Get("Tracker");
            Add(title);

            var container = ElementFactory.Create("tracker-container");

            // The choices are the enum names, parsed back when the user picks one.
            _locationSelection = new DropdownField { focusable = false };
            // Enum.GetValues lists PALM then WRIST, which sets the dropdown order.
            foreach (OpenXrTrackerLocation location in Enum.GetValues(typeof(OpenXrTrackerLocation)))
            {
                _locationSelection.choices.Add(location.ToString());
            }
            container.Add(_locationSelection);

            _sourceSelection = new DropdownField { focusable = false };
            foreach (OpenXrTrackerSource source in Enum.GetValues(typeof(OpenXrTrackerSource)))
            {
                _sourceSelection.choices.Add(source.ToString());
            }
            container.Add(_sourceSelection);

            _calibrateButton = new UiButton(_calibrationButtonText, OnCalibrateClicked, "icon-calibrate", UiButton.ToggleMode.NO_TOGGLE, 0f);
            container.Add(_calibrateButton);

            // The progress bar sits inside the calibrate button and stays hidden until the state
            // reports calibrating.
            _calibrationProgressBar = ElementFactory.Create<ProgressBar>("ss-capture-progress");
            _calibrationProgressBar.SetDisplay(false);
            _calibrateButton.Add(_calibrationProgressBar);

            Add(container);

            // The manager's state drives the display without notify, so showing it is not sent
            // back as a user choice.
            _subscription = OpenXrTrackerManager.GetState(handedness).Subscribe(UpdateDisplay);

            _locationSelection.RegisterValueChangedCallback(OnLocationChanged);
            _sourceSelection.RegisterValueChangedCallback(OnSourceChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void UpdateDisplay(OpenXrTrackerState state)
        {
            _locationSelection.SetValueWithoutNotify(state.TrackerLocation.ToString());
            _sourceSelection.SetValueWithoutNotify(state.TrackerSource.ToString());

            // While calibrating, the button reads Cancel, matching what OnCalibrateClicked will
            // do.
            _calibrateButton.UpdateLabel(state.IsCalibrating ? _cancelText : _calibrationButtonText);
            _calibrationProgressBar.value = state.CalibrationProgress;
            _calibrationProgressBar.SetDisplay(state.IsCalibrating);
        }

        private void OnCalibrateClicked()
        {
            // Reads the manager's current value rather than the button label, so the choice
            // follows the real state.
            if (OpenXrTrackerManager.GetState(_handedness).Value.IsCalibrating)
            {
                CancelCalibration?.Invoke(_handedness);
            }
            else
            {
                StartCalibration?.Invoke(_handedness);
            }
        }

        private void OnLocationChanged(ChangeEvent<string> evt)
        {
            // The choices are only enum names, so parsing a picked value matches a member.
            var location = Enum.Parse<OpenXrTrackerLocation>(evt.newValue);
            LocationUpdated.OnNext((_handedness, location));
        }

        private void OnSourceChanged(ChangeEvent<string> evt)
        {
            var source = Enum.Parse<OpenXrTrackerSource>(evt.newValue);
            SourceUpdated.OnNext((_handedness, source));
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        /// <summary>
        /// Ends the state subscription first, so UpdateDisplay is not called after disposal.
        /// </summary>
        public void Dispose()
        {
            _subscription?.Dispose();
            _locationSelection.UnregisterValueChangedCallback(OnLocationChanged);
            _sourceSelection.UnregisterValueChangedCallback(OnSourceChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
