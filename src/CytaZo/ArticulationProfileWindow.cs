/*
 * A popup for one glove lets the user pick a finger animation from a dropdown, preview it, and
 * start or cancel its capture next to a hand viewport. The window does no capturing itself: its
 * buttons and dropdown raise static events that carry the glove and the selected animation label,
 * and it reacts to ArticulationState.State. That subscription keeps only changes for this glove,
 * opens or closes the window when a capture starts or finishes, and rebuilds the dropdown choices
 * and the capture button from the glove's pose states. Whether the window is open is published per
 * hand through the shared WindowOpenStatus subjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine.UIElements;


namespace CytaZo
{
    public class ArticulationProfileWindow : WindowPanel, IDisposable
    {
        readonly ProfileGlove _profileGlove;

        readonly UiButton _replayButton;
        readonly UiButton _captureButton;
        readonly UiButton _exitButton;

        readonly ProgressBar _captureProgress;

        readonly DropdownField _animationDropdown;

        /// <summary>
        /// Swapped by UpdateCaptureButton between InvokeStartCapture and InvokeCancel; the capture
        /// button's click lambda reads this field at click time, so one button serves both actions.
        /// </summary>
        System.Action _onCaptureClicked = null;
        readonly IDisposable _subscription = null;
        /// <summary>
        /// Static, so it applies to every instance: when false, a pose-captured event no longer
        /// closes the window.
        /// </summary>
        public static bool ShouldAutoClose = true;

        public static event Action<ProfileGloveCapturable<AnimationKey>> StartCapture = null;
        public static event Action<ProfileGloveCapturable<AnimationKey>> CancelCapture = null;
        public static event Action<ProfileGloveCapturable<AnimationKey>> PlayAnimation = null;
        public static event Action<ProfileGloveCapturable<AnimationKey>> AnimationSelected = null;
        public static event Action<ProfileGlove> CancelAllCalibrations = null;

        /// <summary>
        /// One subject per hand, shared by all instances and starting at false; SetIsOpen and
        /// Dispose index it by the glove's handedness, so only LEFT and RIGHT gloves have an entry.
        /// </summary>
        public static Dictionary<Handedness, BehaviorSubject<bool>> WindowOpenStatus = new Dictionary<Handedness, BehaviorSubject<bool>>(){
            { Handedness.LEFT, new BehaviorSubject<bool>(false) },
            { Handedness.RIGHT, new BehaviorSubject<bool>(false) }
        };

        /// <summary>
        /// A popup window for handling the capturing and previewing of finger animations
        /// </summary>
        /// <param name="profileGlove">The glove for which to display the articulation profile window</param>
        public ArticulationProfileWindow(ProfileGlove profileGlove) : base(true, true, true)
        {
            _profileGlove = profileGlove;

            AddToClassList("articulation-profile-window");

            // Hide header as close button is at bottom of window
            _headerContent.SetDisplay(false);
            _windowBorder.AddToClassList("no-border");


            _bodyContent.AddToClassList("flex-grow");

            var optionsContainer = ElementFactory.Create("flex-grow", "direction-column");

            // Preview Button
            _replayButton = new UiButton(LocalizeText.Get("Preview Animation"), () =>
            {
                // Reads _animationDropdown when clicked, so it works even though the dropdown is
                // assigned further down the constructor.
                PlayAnimation?.Invoke(new ProfileGloveCapturable<AnimationKey>(_profileGlove, new AnimationKey(_profileGlove.Handedness, _animationDropdown.value)));
            }, "");

            _replayButton.AddToClassList("margin-vertical-half");
            _replayButton.style.width = new StyleLength(new Length(100, LengthUnit.Percent));

            // Initial handler; UpdateCaptureButton replaces it once pose state arrives.
            _onCaptureClicked = InvokeStartCapture;

            // Capture
            var captureContainer = ElementFactory.Create();

            _captureButton = new UiButton("Capture",
                                         () => _onCaptureClicked?.Invoke(),
                                         "icon-capture");

            _captureButton.focusable = false;
            _captureButton.SetDisplay(true);
            _captureButton.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
            // Stays disabled until the first matching state update runs UpdateCaptureButton, which
            // enables it.
            _captureButton.SetEnabled(false);

            captureContainer.Add(_captureButton);

            _captureProgress = ElementFactory.Create<ProgressBar>("ss-capture-progress");
            captureContainer.Add(_captureProgress);

            // Done Button
            _exitButton = new UiButton(LocalizeText.Get("Close"),
                                        () =>
                                        {
                                            CancelAllCalibrations?.Invoke(_profileGlove);
                                            // Cancels all calibrations for this glove before
                                            // hiding the window and publishing it as closed.
                                            SetIsOpen(false);
                                        },
                                        "");

            // The dropdown menu for selecting the animations
            var choices = new List<string>();
            // Starts with no choices, which UpdateCaptureButton adds as pose states arrive; the
            // lambda is the selected-value formatting callback, so AnimationSelected fires
            // whenever the displayed value is formatted, and the label is returned unchanged.
            _animationDropdown = new DropdownField(choices, 0, (x) =>
            {
                AnimationSelected?.Invoke(new ProfileGloveCapturable<AnimationKey>(_profileGlove, new AnimationKey(_profileGlove.Handedness, x)));
                return x;
            });

            // Adding elements to window
            optionsContainer.Add(_animationDropdown);
            optionsContainer.Add(_replayButton);
            optionsContainer.Add(captureContainer);

            var handviewport = new HandViewport(_profileGlove.Handedness, ViewportType.ARTICULATION);

            optionsContainer.Add(handviewport);

            _bodyContent.Add(optionsContainer);

            _footerContent.Add(_exitButton);

            // Subscribe to the journey of this glove and update the window when capturing is happening
            _subscription = ArticulationState.State
            .Where(x => x.Item1.HasPoseState(_profileGlove) &&
                        x.Item2.IsForGlove(_profileGlove))
            .Do(x =>
            {
                var stateChange = x.Item2;
                // The return ends only this Do callback, so Select and UpdateCaptureButton still
                // run for the same state change after the window closes.
                if (stateChange.IsPoseCapturedEvent() && ShouldAutoClose)
                {
                    SetIsOpen(false);
                    return;
                }
                if (stateChange.IsPoseStartCapturingEvent())
                {
                    SetIsOpen(true);
                    // Shows the animation being captured without raising a change notification;
                    // CapturableId.Value is read, so a start event must carry an id.
                    _animationDropdown.SetValueWithoutNotify(stateChange.CapturableId.Value.Label);
                }
            })
            .Select(x => x.Item1.GetPoseState(_profileGlove).ToList())
            .Subscribe(UpdateCaptureButton);
        }

        /// <summary>
        /// Adds each supported label not yet listed and selects it, so when several are new the
        /// last one added becomes the value, then sets the label, progress visibility and click
        /// handler from the state of the selected label.
        /// </summary>
        private void UpdateCaptureButton(List<CapturableState<AnimationKey>> poseCaptureStates)
        {
            foreach (var poseCaptureState in poseCaptureStates.Where(x => IsAnimationSupported(x.Id.Label)))
            {
                if (!_animationDropdown.choices.Contains(poseCaptureState.Id.Label))
                {
                    _animationDropdown.choices.Add(poseCaptureState.Id.Label);
                    // Unlike SetValueWithoutNotify, setting value sends a change notification.
                    _animationDropdown.value = poseCaptureState.Id.Label;
                }
            }

            // Grab the capture status for the current pose
            _captureButton.SetEnabled(true);
            // A selected label with no matching state is treated as UNCAPTURED; for example, an
            // empty state list gives "Start Capture" with the progress bar hidden.
            var captureStatus = poseCaptureStates.Where(x => x.Id.Label == _animationDropdown.value).FirstOrDefault() ?? new CapturableState<AnimationKey>() { State = PoseCaptureStatus.UNCAPTURED };

            switch (captureStatus.State)
            {
                case PoseCaptureStatus.UNCAPTURED:
                // A captured pose can be captured again, so it offers the same start action as an
                // uncaptured one.
                case PoseCaptureStatus.CAPTURED:
                    _captureButton.UpdateLabel(LocalizeText.Get("Start Capture"));
                    _captureProgress.visible = false;
                    _onCaptureClicked = InvokeStartCapture;
                    break;

                case PoseCaptureStatus.CAPTURING:
                    _captureButton.UpdateLabel(LocalizeText.Get("Capturing"));
                    _captureProgress.visible = true;
                    _onCaptureClicked = InvokeCancel;
                    break;

                default:
                    // Any other status throws inside the subscription callback.
                    throw new Exception($"Unhandled state {captureStatus}");
            }
            // Set for every handled state, even while the bar is hidden.
            _captureProgress.value = captureStatus.CaptureProgress;
        }

        /// <summary>
        /// "Splay" depends only on the FingerSplay flag; any other label needs the Internal flag
        /// unless it is "Basic". With Internal off and FingerSplay on, only Basic and Splay are
        /// listed.
        /// </summary>
        private static bool IsAnimationSupported(string label)
        {
            if (label == "Splay")
            {
                return FeatureFlagsManager.Flags.Value.FingerSplay;
            }
            else
            {
                return FeatureFlagsManager.Flags.Value.Internal || label == "Basic";
            }
        }

        private void InvokeStartCapture()
        {
            StartCapture?.Invoke(new ProfileGloveCapturable<AnimationKey>(_profileGlove, new AnimationKey(_profileGlove.Handedness, _animationDropdown.value)));
        }

        private void InvokeCancel()
        {
            CancelCapture?.Invoke(new ProfileGloveCapturable<AnimationKey>(_profileGlove, new AnimationKey(_profileGlove.Handedness, _animationDropdown.value)));
        }

        public void SetIsOpen(bool isOpen)
        {
            this.SetDisplay(isOpen);
            WindowOpenStatus[_profileGlove.Handedness]?.OnNext(isOpen);
            // Announces the selected animation on both opening and closing.
            AnimationSelected?.Invoke(new ProfileGloveCapturable<AnimationKey>(_profileGlove, new AnimationKey(_profileGlove.Handedness, _animationDropdown.value)));
        }

        public override void Dispose()
        {
            // Ends the state subscription and marks this hand's window as closed before the base
            // cleanup.
            _subscription?.Dispose();
            WindowOpenStatus[_profileGlove.Handedness]?.OnNext(false);
            base.Dispose();
        }
    }
}
