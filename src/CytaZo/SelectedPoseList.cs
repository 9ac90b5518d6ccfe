/*
 * Builds the panel that holds every button's SelectedPose for one glove and shows at most one of
 * them at a time. Pose panels are created once, from the first set of capture states that
 * PoseState emits, and each later emission only updates their status and progress. Selection
 * arrives from ControllerOutputPanel events and from capture-start events for this glove.
 * Selecting a pose hides the guide label and shows the matching panel, and deselecting does the
 * reverse. Up and down navigation wraps around the children, and Dispose, run when the element
 * detaches, drops every subscription and handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine.UIElements;

namespace CytaZo
{
	public class SelectedPoseList : VisualElement, System.IDisposable
	{
		private readonly ProfileGlove _glove;
		private readonly Label _guideLabel;

		/// <summary>
		/// This is keyed by button and filled only once. Any button that is missing from the first
		/// emission is never given a panel.
		/// </summary>
		private readonly Dictionary<ControllerButton, SelectedPose> _poses = new();
		private readonly CompositeDisposable _subscriptions = new();
		public SelectedPoseList(ProfileGlove glove)
		{
			_glove = glove;
			AddToClassList("selected-pose-container");

			// Do runs before UpdateButtons on every emission. So on the first emission the panels
			// exist before they are updated, and because of the Count check, later emissions build
			// nothing.
			PoseState.GloveButtonStates(glove).Do(captureStates =>
			{
				if (_poses.Count == 0)
				{
					for (var i = 0; i < captureStates.Count(); i++)
					{
						var state = captureStates.ElementAt(i);
						var selectedPose = new SelectedPose(glove, state.ButtonDisplayData);
						selectedPose.UpdateButtonState(state.State);
						_poses[state.ButtonDisplayData.Button] = selectedPose;
						selectedPose.viewDataKey = GetViewDataKey(state.ButtonDisplayData.Button, _glove);
						// Every panel starts hidden, and only SelectPose makes one visible.
						selectedPose.SetDisplay(false);
						Add(selectedPose);
					}
				}
			}).Subscribe(UpdateButtons).AddTo(_subscriptions);

			_guideLabel = ElementFactory.Create<Label>("selected-pose-guide-label");
			_guideLabel.text = LocalizeText.Get("Click a Button Below to Create a Binding");
			Add(_guideLabel);

			// When capture starts for a button on this glove, that button's panel is selected,
			// even if it did not come through ControllerOutputPanel.
			PoseState.State.Select(x => x.Item2)
				.Where(poseEvent => poseEvent.IsForGlove(_glove) && poseEvent.IsPoseStartCapturingEvent())
				.Select(poseEvent => poseEvent.Button)
				.Where(profileGloveButton => profileGloveButton.HasValue)
				.Select(profileGloveButton => profileGloveButton.Value)
				.Subscribe(profileGloveButton =>
				{
					SelectPose(profileGloveButton);
				})
				.AddTo(_subscriptions);


			// These are static events, so the delegates keep this list reachable until Dispose
			// removes them.
			ControllerOutputPanel.PoseSelected += SelectPose;
			ControllerOutputPanel.PosesDeselected += DeselectPoses;
			RegisterCallback<NavigationMoveEvent>(NavigatePoseList);
			RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
		}

		private void SelectPose(ProfileGloveButton button)
		{
			// The events are shared by all gloves, so a selection meant for another glove is
			// ignored.
			if (button.Glove != _glove)
			{
				return;
			}
			UnityEngine.Debug.Log($"Selecting pose: {button}");
			_guideLabel.SetDisplay(false);
			foreach (var kvp in _poses)
			{
				var selected = kvp.Key == button.Button;
				UpdateSelectedPoseDisplay(kvp.Value, selected);
				// The joystick panel's glove-button pair is replaced with the incoming one, so its
				// capture and trash actions use the newer binding.
				if (selected && button.Button == ControllerButton.JOYSTICK_AXES)
				{
					_poses[button.Button].UpdateJoystickButton(button);
				}
			}
		}

		private void DeselectPoses(ProfileGlove glove)
		{
			UnityEngine.Debug.Log($"Deselecting poses for glove: {glove}");
			if (glove != _glove)
			{
				return;
			}
			_guideLabel.SetDisplay(true);
			foreach (var kvp in _poses)
			{
				UpdateSelectedPoseDisplay(kvp.Value, false);
			}
		}

		/// <summary>
		/// Selecting or deselecting always closes the config panel, so a panel that is shown again
		/// opens on its capture button.
		/// </summary>
		private void UpdateSelectedPoseDisplay(SelectedPose pose, bool isSelected)
		{
			pose.SetDisplay(isSelected);
			pose.EnableInClassList("active-pose", isSelected);
			pose.SetIsConfigOpened(false);
		}

		private void NavigatePoseList(NavigationMoveEvent evt)
		{
			var target = evt.target as VisualElement;
			if (target != null && contentContainer.Contains(target))
			{
				if (evt.direction == NavigationMoveEvent.Direction.Up || evt.direction == NavigationMoveEvent.Direction.Down)
				{
					evt.PreventDefault();
					// The target may sit inside a pose panel: the index is that of the child holding it.
					var currentIndex = this.IndexOf(Children().First(child => child == target || child.Contains(target)));
					var lastIndex = childCount - 1;
					if (evt.direction == NavigationMoveEvent.Direction.Up)
					{
						if (currentIndex == 0)
						{
							ElementAt(lastIndex).Focus();
						}
						else
						{
							ElementAt(currentIndex - 1).Focus();
						}
					}
					else if (evt.direction == NavigationMoveEvent.Direction.Down)
					{
						// This wraps around. With four children, Down from index 3 gives (3 + 1) %
						// 4 = 0, and Up from index 0 goes to index 3. Hidden pose panels count as
						// children too.
						ElementAt((currentIndex + 1) % childCount).Focus();
					}
				}
			}
		}

		private void OnDetachFromPanel(DetachFromPanelEvent evt)
		{
			Dispose();
		}

		/// <summary>
		/// A button with no panel is logged as an error and skipped. Progress is set before status,
		/// so a change to CAPTURING shows the bar with its current value.
		/// </summary>
		private void UpdateButtons(IEnumerable<PoseControllerButton> poseStates)
		{
			foreach (var poseState in poseStates)
			{
				var buttonData = poseState.ButtonDisplayData;
				var button = buttonData.Button;
				if (_poses.ContainsKey(button))
				{
					_poses[button].UpdatePoseProgress(poseState.CaptureProgress);
					_poses[button].UpdateButtonState(poseState.State);
				}
				else
				{
					UnityEngine.Debug.LogError($"Pose {button} not found in poses");
				}
			}
		}

		public static string GetViewDataKey(ControllerButton button, ProfileGlove glove)
		{
			// Can not use gloves directly like this: _glove.ViewDataKey("selected");
			// due to: "Cannot use the PersistenceKeyUtility to ensure uniqueness of keys that do not have a reference to their view data changed handler, key : Selected-53400"
			return $"Selected-{button}-{glove}";
		}

		/// <summary>
		/// This undoes the constructor's static event handlers, Rx subscriptions and callbacks. The
		/// pose panels are not disposed here.
		/// </summary>
		public void Dispose()
		{
			ControllerOutputPanel.PoseSelected -= SelectPose;
			ControllerOutputPanel.PosesDeselected -= DeselectPoses;
			_subscriptions.Dispose();
			UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
			UnregisterCallback<NavigationMoveEvent>(NavigatePoseList);
		}
	}

}
