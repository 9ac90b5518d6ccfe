/*
 * A settings row for one hand's tracker, with a dropdown of TrackerMake values, a calibrate button
 * shown only for Custom, and a coloured SteamVR status line. It reads its first state from
 * TrackerManager and then follows TrackerManager.OnStateChanged. A user's pick is not applied
 * here; it is only raised through UserChangedTracker when it differs from the current state.
 * Calibration is a five-second timer on an R3 per-frame stream that raises the static
 * CalibrateStart and CalibrateEnd actions. Detaching from the panel removes the state subscription
 * and stops any running timer.
 */
using System;
using HTC.UnityPlugin.Vive;
using R3;
using UnityEngine;
using UnityEngine.UIElements;
using Valve.VR;

namespace CytaZo
{
    /// <summary>
    ///     A dropdown component for selecting and displaying VR tracker status for a specific hand
    /// </summary>
    /// <remarks>
    ///     Implements IDisposable as it holds event subscriptions and callbacks that need cleanup
    /// </remarks>
    public class TrackerDropdown : VisualElement, IDisposable
    {
        /// <summary>
        /// These are static and shared by both hands' dropdowns, so handlers tell them apart by the
        /// Handedness argument.
        /// </summary>
        public static Action<Handedness> CalibrateStart;
        public static Action<Handedness> CalibrateEnd;
        /// <summary>
        /// The limit is in milliseconds because the stream accumulates Time.deltaTime * 1000 per
        /// frame.
        /// </summary>
        private const float CALIBRATION_TIME_MILLISECONDS = 5000;
        public static event Action<Handedness, TrackerMake> UserChangedTracker;
        private readonly Handedness _handedness;
        private readonly DropdownField _trackerSelection;
        private readonly UiButton _calibrateTracker;
        private readonly string _calibrationButtonText = LocalizeText.Get("Calibrate Offsets");
        private readonly string _calibratingText = LocalizeText.Get("Calibrating");
        /// <summary>
        /// This also works as the running flag: zero means idle, so a press either starts
        /// calibration or cancels it.
        /// </summary>
        private float _calibrationProgress;
        private readonly ProgressBar _calibrationProgressBar;
        private readonly VisualElement _connectionIcon;
        private readonly Label _connectionStatus;
        private IDisposable _subscription;

        public TrackerDropdown(Handedness handedness)
        {
            _handedness = handedness;

            // Create container for vertical layout
            AddToClassList("settings-option");

            // Add title
            Label title = ElementFactory.Create<Label>("ss-label", "settings-label");
            title.text = LocalizeText.Get(handedness) + " " + LocalizeText.Get("Tracker");
            Add(title);
            
            // Add Container
            var container = ElementFactory.Create("tracker-container");

            // Create dropdown
            _trackerSelection = new DropdownField();
            container.Add(_trackerSelection);

            _calibrateTracker = new UiButton(_calibrationButtonText, StartCalibration, "icon-calibrate", UiButton.ToggleMode.NO_TOGGLE, 0f);
            container.Add(_calibrateTracker);

            Add(container);

            _calibrationProgressBar = ElementFactory.Create<ProgressBar>("ss-capture-progress");
            _calibrateTracker.Add(_calibrationProgressBar);
            _calibrationProgressBar.SetDisplay(false);

            // Add options from TrackerMake enum
            foreach (TrackerMake make in Enum.GetValues(typeof(TrackerMake)))
            {
                // The dropdown index is cast straight to and from TrackerMake, so this relies on
                // the enum's values running 0, 1, 2… in this order.
                _trackerSelection.choices.Add(LocalizeText.Get(make.ToString()));
            }
            
            _trackerSelection.focusable = false;
            
            // This runs before the change callback is registered, so setting the initial index
            // raises no UserChangedTracker.
            UpdateTrackerDisplay(TrackerManager.GetState().GetTracker(_handedness));

            // Create container for status and health
            var statusContainer = new VisualElement();
            statusContainer.style.width = Length.Percent(40);
            statusContainer.style.marginLeft = Length.Percent(5);
            statusContainer.style.flexDirection = FlexDirection.Row;
            statusContainer.style.alignItems = Align.Center;

            // Add connection icon
            Sprite connectionSprite = Resources.Load<Sprite>("UiIcons/Circle_Filled");
            // Loading continues after the error, and a null sprite just leaves the icon with no
            // image.
            if (connectionSprite == null)
                Debug.LogError("Failed to load tracker connection icon");

            _connectionIcon = ElementFactory.Create("ss-icon");
            _connectionIcon.style.backgroundImage = new StyleBackground(connectionSprite);
            _connectionIcon.style.width = Length.Percent(10);
            _connectionIcon.style.minWidth = 16;
            _connectionIcon.style.minHeight = 16;
            statusContainer.Add(_connectionIcon);

            // Add connection status
            _connectionStatus = ElementFactory.Create<Label>("ss-label");
            SetConnectionStatusLabel(TrackerManager.GetState().GetSteamVrStatus());
            _connectionStatus.style.fontSize = Utils.GetFontSize(Utils.FONT_SIZE.SMALL);
            _connectionStatus.style.whiteSpace = WhiteSpace.Normal;
            _connectionStatus.style.overflow = Overflow.Visible;
            _connectionStatus.style.width = Length.Percent(90);
            statusContainer.Add(_connectionStatus);

            Add(statusContainer);

            // Subscribe to tracker status changes using TrackerManager
            TrackerManager.OnStateChanged += StateChanged;

            _trackerSelection.RegisterValueChangedCallback(OnDropdownValueChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void StartCalibration()
        {
            // Disposing a running timer does not fire its completion handler, so the else branch
            // calls EndCalibration itself.
            _subscription?.Dispose();
            if (_calibrationProgress == 0)
            {
                _calibrateTracker.UpdateLabel(_calibratingText);
                CalibrateStart?.Invoke(_handedness);
                // At 60 fps each frame adds about 16.7 ms; an elapsed 2500 ms maps to 50%. When
                // elapsed passes 5000 ms, TakeWhile completes and the completion handler ends
                // calibration. Time.deltaTime follows timeScale, so a zero delta repeats the
                // previous value, DistinctUntilChanged drops it, and the bar stalls.
                _subscription = Observable.EveryUpdate()
                    .Scan(new { elapsed = 0f }, (acc, _) => new { elapsed = acc.elapsed + Time.deltaTime * 1000 })
                    .Select(x => x.elapsed)
                    .DistinctUntilChanged()
                    .TakeWhile(ms => ms <= CALIBRATION_TIME_MILLISECONDS)
                    .Select(ms => (ms / CALIBRATION_TIME_MILLISECONDS) * 100f)
                    .Subscribe(SetCalibrationProgress, _ => EndCalibration());
            }
            else
            {
                EndCalibration();
            }
        }

        private void SetCalibrationProgress(float progress)
        {
            _calibrationProgress = progress;
            _calibrationProgressBar.value = progress;
            // The bar shows only while progress is above zero, so resetting to zero hides it.
            _calibrationProgressBar.SetDisplay(progress > 0);
        }

        private void EndCalibration()
        {
            _calibrateTracker.UpdateLabel(_calibrationButtonText);
            CalibrateEnd?.Invoke(_handedness);
            // Resetting progress to zero puts the button back in idle mode for the next press.
            SetCalibrationProgress(0);
        }

        private void StateChanged(ITrackerState state)
        {
            TrackerMake make = state.GetTracker(_handedness);
            SetConnectionStatusLabel(state.GetSteamVrStatus());
            UpdateTrackerDisplay(make);
        }

        private void UpdateTrackerDisplay(TrackerMake make)
        {
            _trackerSelection.index = (int)make;
            // Only the Custom make offers calibration, so any other make hides the button.
            _calibrateTracker.SetDisplay(make == TrackerMake.Custom);
        }

        private void SetConnectionStatusLabel(SteamVrStatus status)
        {
            // This fix-up sentence is reused: the parse-failure case adds it on a new line after
            // its own message.
            string steamVrFixText = "Restart SteamVR and Reconnect.";
            (string message, Color color) = status switch
            {
                SteamVrStatus.Unset => (LocalizeText.Get("SteamVR settings are not synced."), Colors.Danger),
                SteamVrStatus.Synced => (LocalizeText.Get("SteamVR settings are synced."), Colors.Primary),
                SteamVrStatus.PleaseRestartSteamVr => (LocalizeText.Get(steamVrFixText), Colors.Warning),
                SteamVrStatus.FailedToParseTraker => (LocalizeText.Get("Invalid tracker settings detected in the SteamVR config. Local settings saved.") + "\n" + LocalizeText.Get(steamVrFixText), Colors.Warning),
                SteamVrStatus.CannotFindSteamVrInstallationFolder => (LocalizeText.Get("Cannot find SteamVR installation folder."), Colors.Danger),
                _ => ("Unknown status.", Colors.Danger)
            };

            _connectionStatus.text = message;
            _connectionStatus.style.color = color;
            // The icon is tinted with the same colour as the text, so both show the same severity.
            _connectionIcon.style.unityBackgroundImageTintColor = color;
        }

        private void OnDropdownValueChanged(ChangeEvent<string> evt)
        {
            // The localized label is mapped back to its position in choices, which equals the enum
            // value under the ordering kept when the list was filled.
            var make = (TrackerMake)_trackerSelection.choices.IndexOf(evt.newValue);
            // StateChanged also sets the index, and that raises this callback; the comparison with
            // the current state stops such updates from being reported as user changes.
            if (TrackerManager.GetState().GetTracker(_handedness) != make)
            {
                UserChangedTracker?.Invoke(_handedness, make);
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            // The static event keeps a reference to this element, so without this removal a
            // detached dropdown would keep receiving state updates.
            TrackerManager.OnStateChanged -= StateChanged;
            // This stops a running timer without raising CalibrateEnd.
            _subscription?.Dispose();
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
