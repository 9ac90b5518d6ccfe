/*
 * Shows one glove's multi-button poses as a focusable scroll list and reports which one the user
 * selects. PoseList subscribes to the glove's button-state stream and keeps only buttons found in
 * ControllerButtonUtils.MultiButtonInputs. It builds a Pose item per button from the first
 * non-empty batch, then pushes each batch's capture status into the matching items. Focusing an
 * item invokes Selected, the list scrolls to focused items, and up/down navigation wraps around.
 * Detaching either element from its panel disposes it, which drops its subscriptions and
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// One list item: a label for its button and hand, whose visibility follows that button's
    /// capture status.
    /// </summary>
    public class Pose : VisualElement, IDisposable
    {
        public ControllerButtonDisplayData ButtonData { get; private set; }

        public Pose(ControllerButtonDisplayData buttonData, Handedness handedness)
        {
            AddToClassList("capture-pose-item");
            ButtonData = buttonData;
            focusable = true;
            tabIndex = Utils.GetSequentialTabIndex();

            var root = ControllerButtonDisplayData.GetMultiButtonLabel(buttonData.Button, handedness);
            Add(root);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        /// <summary>
        /// UNCAPTURED hides the item, and CAPTURED and CAPTURING show it; any other status leaves
        /// the display as it was.
        /// </summary>
        public virtual void UpdateButtonState(PoseCaptureStatus state)
        {
            switch (state)
            {
                case PoseCaptureStatus.CAPTURED:
                    this.SetDisplay(true);
                    break;
                case PoseCaptureStatus.UNCAPTURED:
                    this.SetDisplay(false);
                    break;
                case PoseCaptureStatus.CAPTURING:
                    this.SetDisplay(true);
                    break;
            }
        }

        /// <summary>
        /// Dispose unregisters this handler, so an item that is detached and then attached again is
        /// not disposed a second time.
        /// </summary>
        private void OnDetachFromPanel(DetachFromPanelEvent evt) => Dispose();

        public virtual void Dispose()
        {
            // Takes the item out of tab order and focus and hides it, so a disposed item no longer
            // receives focus events that would trigger a selection.
            tabIndex = -1;
            visible = false;
            focusable = false;
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }

    public class PoseList : ScrollView, IDisposable
    {
        private readonly ProfileGlove _glove;

        /// <summary>
        /// Invoked with the glove and button of whichever item gains focus; it may be null, and
        /// then nothing is raised.
        /// </summary>
        public Action<ProfileGloveButton> Selected;

        /// <summary>
        /// Keyed by button; the constructor's pipeline fills it once, and after that UpdateButtons
        /// only reads it.
        /// </summary>
        private readonly Dictionary<ControllerButton, Pose> _poses = new();
        private readonly CompositeDisposable _subscriptions = new();

        public PoseList(ProfileGlove glove)
        {
            _glove = glove;

            AddToClassList("capture-pose-scroll-view");

            // For each batch the Do step runs before UpdateButtons, so on the first batch the
            // items exist before their states are looked up.
            _subscriptions.Add(
                PoseState
                    .GloveButtonStates(glove)
                    .Select(x => x.Where(button => ControllerButtonUtils.MultiButtonInputs.ContainsKey(button.ButtonDisplayData.Button)))
                    .Do(buttonStates =>
                    {
                        // Items are built only while the dictionary is empty. An empty first batch
                        // builds nothing, and the next non-empty batch builds them. After that the
                        // set is fixed, and a button that first appears in a later batch ends in
                        // UpdateButtons' error log.
                        if (_poses.Count > 0)
                        {
                            return;
                        }

                        foreach (var buttonState in buttonStates)
                        {
                            if (!ControllerButtonUtils.MultiButtonInputs.ContainsKey(buttonState.ButtonDisplayData.Button))
                            {
                                continue;
                            }

                            var pose = new Pose(buttonState.ButtonDisplayData, glove.Handedness);
                            pose.RegisterCallback<FocusInEvent>(SelectButton);
                            // Sets the initial visibility at once; UpdateButtons applies the same
                            // state again in the same pass.
                            pose.UpdateButtonState(buttonState.State);

                            // Uses the same key format as GetPoseViewDataKey, built from the
                            // button and this list's glove.
                            pose.viewDataKey = GetPoseViewDataKey(
                                buttonState.ButtonDisplayData.Button,
                                _glove
                            );

                            Add(pose);
                            _poses[buttonState.ButtonDisplayData.Button] = pose;
                        }
                    })
                    .Subscribe(UpdateButtons)
            );

            RegisterCallback<FocusInEvent>(ScrollToFocus);
            RegisterCallback<NavigationMoveEvent>(NavigatePoseList);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void SelectButton(FocusInEvent evt)
        {
            // Only focus that lands on a Pose itself selects; focus events from other targets that
            // bubble up here are ignored.
            if (evt.target is not Pose pose)
            {
                return;
            }

            var button = pose.ButtonData.Button;
            Debug.Log($"Selected pose: {button}");
            Selected?.Invoke(ProfileGloveButton.FromButton(_glove, button));
        }

        /// <summary>
        /// Static, so the key can be formed without a list instance; it embeds the ToString of both
        /// the button and the glove.
        /// </summary>
        public static string GetPoseViewDataKey(ControllerButton button, ProfileGlove glove) =>
            $"Pose-{button}-{glove}";

        private void UpdateButtons(IEnumerable<PoseControllerButton> poseStates)
        {
            foreach (var poseState in poseStates)
            {
                var button = poseState.ButtonDisplayData.Button;
                if (_poses.ContainsKey(button))
                {
                    _poses[button].UpdateButtonState(poseState.State);
                    continue;
                }

                // Reached for a button that had no item when the list was built; its state is
                // dropped.
                Debug.LogError($"Pose {button} not found in poses");
            }
        }

        private void ScrollToFocus(FocusInEvent evt)
        {
            if (evt.target is not VisualElement targetElement)
            {
                return;
            }

            // Scrolls only for elements inside the content container; focus elsewhere in the
            // scroll view is left alone.
            if (!contentContainer.Contains(targetElement))
            {
                return;
            }

            ScrollTo(targetElement);
        }

        private void NavigatePoseList(NavigationMoveEvent evt)
        {
            if (evt.target is not VisualElement target)
            {
                return;
            }

            if (!contentContainer.Contains(target))
            {
                return;
            }

            if (
                evt.direction
                    is NavigationMoveEvent.Direction.Up
                        or NavigationMoveEvent.Direction.Down
            )
            {
                // Cancels the default up/down focus move so the wrapping below picks the next
                // item; left and right keep their default behaviour.
                evt.PreventDefault();
                // Example with four items: Up from index 0 focuses index 3, and Down from index 3
                // gives (3 + 1) % 4 = 0, so both ends wrap.
                var index = IndexOf(target);
                var lastChildIndex = childCount - 1;
                if (evt.direction == NavigationMoveEvent.Direction.Up)
                {
                    if (index == 0)
                    {
                        ElementAt(lastChildIndex).Focus();
                    }
                    else
                    {
                        ElementAt(index - 1).Focus();
                    }
                }
                else if (evt.direction == NavigationMoveEvent.Direction.Down)
                {
                    ElementAt((index + 1) % childCount).Focus();
                }
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt) => Dispose();

        public void Dispose()
        {
            _subscriptions.Dispose();
            // Copies the entries before removing each item's focus handler; each item disposes
            // itself on its own detach.
            _poses.ToList().ForEach(x => x.Value.UnregisterCallback<FocusInEvent>(SelectButton));

            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            UnregisterCallback<FocusInEvent>(ScrollToFocus);
            UnregisterCallback<NavigationMoveEvent>(NavigatePoseList);
        }
    }
}
