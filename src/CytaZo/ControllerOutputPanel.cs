using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// The controller a glove drives: one ButtonOutput per single button, lit by the glove's live
    /// controller state and marked while its pose is uncaptured, and a list of the multi-button
    /// poses. Clicking buttons chooses them, and the chosen buttons select their pose for binding:
    /// one button its own pose, several the combination of them. Clicking a pose selects it;
    /// clicking the selected one again deselects it.
    /// </summary>
    public class ControllerOutputPanel : VisualElement, IDisposable
    {
        /// <summary>
        /// Static, so SelectedPoseList hears every panel; the glove in the argument tells them
        /// apart.
        /// </summary>
        public static event Action<ProfileGloveButton> PoseSelected;
        public static event Action<ProfileGlove> PosesDeselected;

        private readonly ProfileGlove _glove;
        private readonly VisualElement _buttonContainer;
        private readonly PoseList _poseList;
        private readonly Dictionary<ControllerButton, ButtonOutput> _buttonOutputs = new();
        private readonly CompositeDisposable _subscriptions = new();
        private ControllerButton? _selectedButton;
        private ControllerButton[] _chosen = Array.Empty<ControllerButton>();
        /// <summary>
        /// A click on a pose focuses it first, which selects it; the click that follows must then
        /// not deselect it again.
        /// </summary>
        private bool _selectedByFocus;

        public ControllerOutputPanel(ProfileGlove glove)
        {
            _glove = glove;
            AddToClassList("controller-output-panel");

            _buttonContainer = ElementFactory.Create("controller-buttons");
            Add(_buttonContainer);

            _poseList = new PoseList(glove);
            _poseList.Selected += OnPoseFocused;
            _poseList.RegisterCallback<ClickEvent>(OnPoseClicked);
            Add(_poseList);

            // The buttons are built from the first emission; later ones only update the captured
            // status.
            PoseState.GloveButtonStates(glove)
                .Select(states => states.Where(x => !ControllerButtonUtils.MultiButtonInputs.ContainsKey(x.ButtonDisplayData.Button)).ToList())
                .Subscribe(UpdateCapturedStatus)
                .AddTo(_subscriptions);

            MLModelManager.GloveDataFrames.GetGloveStream(glove)
                .Subscribe(df => UpdateButtonStates(df.Controller))
                .AddTo(_subscriptions);

            PoseSelected += OnPoseSelected;
            PosesDeselected += OnPosesDeselected;
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void UpdateCapturedStatus(List<PoseControllerButton> states)
        {
            foreach (var state in states)
            {
                var button = state.ButtonDisplayData.Button;
                if (!_buttonOutputs.TryGetValue(button, out var output))
                {
                    output = new ButtonOutput(state.ButtonDisplayData.IconClassName(button, _glove.Handedness), () => OnButtonClicked(button));
                    output.viewDataKey = $"ButtonOutput-{button}-{_glove}";
                    _buttonOutputs[button] = output;
                    _buttonContainer.Add(output);
                    output.SelectedStatus = GetSelectedStatus(button);
                }

                output.SetCapturedStatus(state.State);
            }
        }

        private void UpdateButtonStates(ControllerInputState controller)
        {
            foreach (var (button, output) in _buttonOutputs)
            {
                output.SetButtonState(controller.GetButtonState(button));
            }
        }

        /// <summary>
        /// A click takes a chosen button out, adds one that the combinations offer with the chosen
        /// ones, and otherwise starts a new choice with it alone.
        /// </summary>
        private void OnButtonClicked(ControllerButton button)
        {
            var chosen = _chosen.Contains(button) ? _chosen.Where(x => x != button).ToArray()
                : ControllerButtonUtils.CompatibleButtonsForMultiInputs(_chosen).Contains(button) ? _chosen.Append(button).ToArray()
                : new[] { button };
            if (chosen.Length == 0)
            {
                PosesDeselected?.Invoke(_glove);
                return;
            }

            // The buttons offered with the chosen ones always make a combination.
            var pose = chosen.Length == 1 ? chosen[0] : ControllerButtonUtils.MultiInputButtonFromSingles(chosen);
            PoseSelected?.Invoke(ProfileGloveButton.FromButton(_glove, pose));
        }

        private void TogglePose(ControllerButton button)
        {
            if (_selectedButton == button)
            {
                PosesDeselected?.Invoke(_glove);
            }
            else
            {
                PoseSelected?.Invoke(ProfileGloveButton.FromButton(_glove, button));
            }
        }

        private void OnPoseFocused(ProfileGloveButton button)
        {
            if (_selectedButton == button.Button)
            {
                return;
            }

            _selectedByFocus = true;
            PoseSelected?.Invoke(button);
        }

        private void OnPoseClicked(ClickEvent evt)
        {
            var target = evt.target as VisualElement;
            while (target != null && target is not Pose)
            {
                target = target.parent;
            }

            if (target is not Pose pose)
            {
                return;
            }

            if (_selectedByFocus)
            {
                _selectedByFocus = false;
                if (_selectedButton == pose.ButtonData.Button)
                {
                    return;
                }
            }

            TogglePose(pose.ButtonData.Button);
        }

        private void OnPoseSelected(ProfileGloveButton button)
        {
            if (button.Glove != _glove)
            {
                return;
            }

            _selectedButton = button.Button;
            _chosen = ControllerButtonUtils.Singles(button.Button);
            UpdateSelectedStatus();
        }

        private void OnPosesDeselected(ProfileGlove glove)
        {
            if (glove != _glove)
            {
                return;
            }

            _selectedButton = null;
            _chosen = Array.Empty<ControllerButton>();
            _selectedByFocus = false;
            UpdateSelectedStatus();
        }

        private SelectedStatus GetSelectedStatus(ControllerButton button)
        {
            if (_chosen.Contains(button))
            {
                return SelectedStatus.SELECTED;
            }

            return ControllerButtonUtils.CompatibleButtonsForMultiInputs(_chosen).Contains(button) ? SelectedStatus.SELECTABLE : SelectedStatus.UNSELECTED;
        }

        private void UpdateSelectedStatus()
        {
            foreach (var (button, output) in _buttonOutputs)
            {
                output.SelectedStatus = GetSelectedStatus(button);
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            PoseSelected -= OnPoseSelected;
            PosesDeselected -= OnPosesDeselected;
            _poseList.Selected -= OnPoseFocused;
            _poseList.UnregisterCallback<ClickEvent>(OnPoseClicked);
            _subscriptions.Dispose();
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
