/*
 * Builds a UI Toolkit panel for one hand's SteamVR tracker: a connection status row, a
 * tracker-class dropdown, an offset dropdown and a calibrate button. Shown values come from
 * TrackerManager state and are refreshed through its OnStateChanged event. User picks go out
 * through static events only when they differ from that state, so state-driven updates are not
 * echoed back. The calibrate button toggles a five-second timer that drives a progress bar and
 * raises CalibrateStart and CalibrateEnd. Detaching from the panel disposes the element, which
 * unhooks the state event and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;
using Assert = UnityEngine.Assertions.Assert;

namespace CytaZo
{
    public class SteamVrTrackerSettings : VisualElement, IDisposable
    {
        /// <summary>
        /// Static events: every instance raises them and passes its hand, so listeners can tell
        /// which panel changed.
        /// </summary>
        public static event Action<Handedness, TrackerClass> UserChangedTrackerClass;
        public static event Action<Handedness, TrackerMake> UserChangedTrackerMake;

        /// <summary>
        /// Public static delegate fields, not events, invoked when calibration begins and ends for
        /// a hand.
        /// </summary>
        public static Action<Handedness> CalibrateStart;
        public static Action<Handedness> CalibrateEnd;

        /// <summary>
        /// Sets the class dropdown's choice order. Indexes are looked up in this array because
        /// TrackerClass values start at 2, not 0.
        /// </summary>
        private static readonly TrackerClass[] TrackerClassOptions =
        {
            TrackerClass.Controller,
            TrackerClass.Tracker,
        };

        private const float CALIBRATION_TIME_MILLISECONDS = 5000f;
        
        private readonly Handedness _handedness;
        private readonly DropdownField _classField;
        private readonly DropdownField _offsetField;
        private readonly UiButton _calibrateTracker;
        /// <summary>
        /// Percent from 0 to 100. Zero also serves as the "not calibrating" flag that
        /// StartCalibration checks.
        /// </summary>
        private float _calibrationProgress;
        private readonly ProgressBar _calibrationProgressBar;
        /// <summary>
        /// Maps localized dropdown text back to TrackerClass, since the dropdown reports only the
        /// chosen string.
        /// </summary>
        private readonly Dictionary<string, TrackerClass> _classValueMap = new();
        private readonly VisualElement _connectionIcon;
        private readonly Label _connectionStatus;
        private readonly string _calibrationButtonText = LocalizeText.Get("Calibrate Offsets");
        private readonly string _calibratingText = LocalizeText.Get("Calibrating");
        /// <summary>
        /// The running calibration timer, if any. It is disposed on restart, on toggle-off and in
        /// Dispose.
        /// </summary>
        private IDisposable _subscription;

        public SteamVrTrackerSettings(Handedness handedness)
        {
            _handedness = handedness;

            var statusContainer = new VisualElement();
            statusContainer.style.flexDirection = FlexDirection.Row;
            statusContainer.style.alignItems = Align.Center;

            var connectionOption = ElementFactory.Create("settings-option");
            var label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get(handedness) + " " + LocalizeText.Get("Tracker");
            connectionOption.Add(label);

            _connectionIcon = ElementFactory.Create("ss-icon");

            // A missing sprite is only logged, and the icon is still built with whatever Load
            // returned.
            var sprite = Resources.Load<Sprite>("UiIcons/Circle_Filled");
            if (sprite == null)
                Debug.LogError("Failed to load tracker connection icon");
            _connectionIcon.style.backgroundImage = new StyleBackground(sprite);
            _connectionIcon.style.width = new StyleLength(Length.Percent(10));
            _connectionIcon.style.minWidth = 16;
            _connectionIcon.style.minHeight = 16;

            statusContainer.Add(_connectionIcon);
            
            _connectionStatus = ElementFactory.Create<Label>("ss-label");
            // The first status comes from the current state; later ones arrive through
            // StateChanged.
            SetConnectionStatusLabel(TrackerManager.GetState().GetSteamVrStatus());
            _connectionStatus.style.fontSize = Utils.GetFontSize(Utils.FONT_SIZE.SMALL);
            _connectionStatus.style.whiteSpace = WhiteSpace.Normal;
            _connectionStatus.style.overflow = Overflow.Visible;
            _connectionStatus.style.width = new StyleLength(Length.Percent(90));
            statusContainer.Add(_connectionStatus);
            
            connectionOption.Add(statusContainer);
            Add(connectionOption);

            var classOption = ElementFactory.Create("settings-option", "indented-setting");
            label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get("Tracker Type");
            classOption.Add(label);

            _classField = ElementFactory.Create<DropdownField>("tracker-dropdown", "no-margin");
            classOption.Add(_classField);

            Add(classOption);
                
            var offsetOption = ElementFactory.Create("settings-option", "indented-setting");
            label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get("Tracker Offset");
            offsetOption.Add(label);
            
            _offsetField = ElementFactory.Create<DropdownField>("tracker-dropdown", "no-margin");
            offsetOption.Add(_offsetField);
            
            _calibrateTracker = new UiButton(
                _calibrationButtonText,
                StartCalibration,
                "icon-calibrate",
                UiButton.ToggleMode.NO_TOGGLE,
                0);
            _calibrateTracker.AddToClassList("calibrate-tracker-button");
            _calibrationProgressBar = ElementFactory.Create<ProgressBar>("ss-capture-progress");
            _calibrateTracker.Add(_calibrationProgressBar);
            // Hidden until SetCalibrationProgress receives a value above 0.
            _calibrationProgressBar.SetDisplay(false);
            
            offsetOption.Add(_calibrateTracker);

            Add(offsetOption);

            // Select is lazy, so ToList runs it and fills _classValueMap once per option.
            // Dictionary.Add throws if two options localize to the same text.
            _classField.choices = TrackerClassOptions.Select(tc =>
            {
                // call `Get` so that Localizable strings are captured in the test
                LocalizeText.Get(tc.ToString());
                _classValueMap.Add(LocalizeText.Get(tc.ToString()), tc);
                return LocalizeText.Get(tc.ToString());
            }).ToList();
            _classField.focusable = false;

            // Enum.GetValues returns values sorted. Choice i is therefore the make with value i
            // only while TrackerMake runs 0, 1, 2… without gaps, and UpdateTrackerDisplay and
            // OnOffsetValueChanged both rely on that.
            foreach (TrackerMake make in Enum.GetValues(typeof(TrackerMake)))
            {
                _offsetField.choices.Add(LocalizeText.Get(make.ToString()));
            }
            _offsetField.focusable = false;

            // Runs before the value callbacks are registered below, so the initial selection
            // raises no user events.
            UpdateTrackerDisplay(TrackerManager.GetState().GetTracker(_handedness));

            TrackerManager.OnStateChanged += StateChanged;
            _classField.RegisterValueChangedCallback(OnClassValueChanged);
            _offsetField.RegisterValueChangedCallback(OnOffsetValueChanged);
            // Hooks cleanup to removal from the panel; see Dispose.
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        /// <summary>
        /// Works as a toggle: at progress 0 it starts a timer, otherwise it ends calibration early.
        /// Any earlier timer is disposed first, so two never run at once.
        /// </summary>
        private void StartCalibration()
        {
            _subscription?.Dispose();

            if (_calibrationProgress == 0)
            {
                _calibrateTracker.UpdateLabel(_calibratingText);
                CalibrateStart?.Invoke(_handedness);

                // Accumulates frame time in milliseconds. At 60 fps elapsed grows about 16.7 per
                // frame, and 2500 ms maps to 50 percent. DistinctUntilChanged skips frames where
                // deltaTime is 0. Once elapsed passes 5000, TakeWhile completes the stream and the
                // completion handler ends calibration, so the last value shown is at most 100.
                _subscription = Observable
                    // subscribe to deltaTime
                    .EveryUpdate()
                    .Scan(
                        new { elapsed = 0f },
                        (acc, _) => new
                        {
                            elapsed = acc.elapsed + Time.deltaTime * 1000
                        }
                    )
                    .Select((x) => x.elapsed)
                    .DistinctUntilChanged()
                    .TakeWhile((ms) => ms <= CALIBRATION_TIME_MILLISECONDS)
                    .Select((ms) => ms / CALIBRATION_TIME_MILLISECONDS * 100)
                    .Subscribe(
                        x => { SetCalibrationProgress(x); },
                        result =>
                        {
                            EndCalibration();
                        }
                    );
            }
            else
            {
                // Disposing the subscription above does not run its completion handler, so
                // calibration is ended here explicitly.
                EndCalibration();
            }
        }

        private void SetCalibrationProgress(float progress)
        {
            _calibrationProgress = progress;
            _calibrationProgressBar.value = progress;
            _calibrationProgressBar.SetDisplay(progress > 0);
        }

        /// <summary>
        /// Resetting progress to 0 makes the next click start a new calibration instead of ending
        /// one.
        /// </summary>
        private void EndCalibration()
        {
            _calibrateTracker.UpdateLabel(_calibrationButtonText);
            CalibrateEnd?.Invoke(_handedness);
            SetCalibrationProgress(0);
        }

        /// <summary>
        /// Runs on each TrackerManager state change and refreshes both the status text and the
        /// dropdowns.
        /// </summary>
        private void StateChanged(ITrackerState state)
        {
            var tracker = state.GetTracker(_handedness);
            SetConnectionStatusLabel(state.GetSteamVrStatus());
            UpdateTrackerDisplay(tracker);
        }

        private void UpdateTrackerDisplay((TrackerClass, TrackerMake) tracker)
        {
            var (trackerClass, trackerMake) = tracker;

            // Array.IndexOf yields -1 for a class not listed in TrackerClassOptions.
            _classField.index = Array.IndexOf(TrackerClassOptions, trackerClass);
            // Depends on the choice order built in the constructor matching TrackerMake values.
            _offsetField.index = (int)trackerMake;
            // The offset dropdown is enabled for any class but Controller, and the calibrate
            // button is shown only for the Custom make.
            _offsetField.SetEnabled(trackerClass != TrackerClass.Controller);
            _calibrateTracker.SetDisplay(trackerMake == TrackerMake.Custom);
        }

        private void SetConnectionStatusLabel(SteamVrStatus status)
        {
            var generalWarning = "Restart SteamVR and Reconnect.";
            // Each status picks a localized message and a color that tints both the text and the
            // icon. FailedToParseTracker adds the restart hint on a second line, and unlisted
            // statuses fall to the default arm.
            var (status_text, color) = status switch
            {
                SteamVrStatus.Unset => 
                    (LocalizeText.Get("SteamVR settings are not synced."), Colors.Danger),
                SteamVrStatus.Synced => 
                    (LocalizeText.Get("SteamVR settings are synced."), Colors.Primary),
                SteamVrStatus.PleaseRestartSteamVr => 
                    (LocalizeText.Get(generalWarning), Colors.Warning),
                SteamVrStatus.FailedToParseTracker => 
                    ($"{LocalizeText.Get("Invalid tracker settings detected in the SteamVR config. Local settings saved.")}\n{LocalizeText.Get(generalWarning)}", Colors.Warning),
                SteamVrStatus.CannotFindSteamVrInstallationFolder => 
                    ($"{LocalizeText.Get("Cannot find SteamVR installation folder.")}", Colors.Danger),
                _ => 
                    ("Unknown status.", Colors.Danger)
            };

            _connectionStatus.text = status_text;
            _connectionStatus.style.color = color;
            _connectionIcon.style.unityBackgroundImageTintColor = color;
        }

        private void OnClassValueChanged(ChangeEvent<string> evt)
        {
            // The check against current state keeps an index change made from StateChanged from
            // being re-sent as a user change. Text not found in the map is ignored.
            if (_classValueMap.TryGetValue(evt.newValue, out var trackerClass)
                && TrackerManager.GetState().GetTracker(_handedness).Item1 != trackerClass)
            {
                UserChangedTrackerClass?.Invoke(_handedness, trackerClass);
            }
        }

        private void OnOffsetValueChanged(ChangeEvent<string> evt)
        {
            // Turns the chosen text back into a make by its position in choices, so the third
            // choice becomes TrackerMake value 2.
            var trackerMake = (TrackerMake)_offsetField.choices.IndexOf(evt.newValue);
            if (TrackerManager.GetState().GetTracker(_handedness).Item2 != trackerMake)
            {
                UserChangedTrackerMake?.Invoke(_handedness, trackerMake);
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Runs when the element leaves its panel, so the static subscription no longer points
            // at a detached element.
            Dispose();
        }

        public void Dispose()
        {
            // Without this, the static TrackerManager event would keep calling into this element.
            TrackerManager.OnStateChanged -= StateChanged;
            _subscription?.Dispose();
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
