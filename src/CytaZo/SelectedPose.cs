/*
 * Shows and controls the binding of a single controller button on one glove. The constructor
 * builds three segments split by dividers: the button's icon and label, a middle area with the
 * capture button and a progress bar, and a right area with an optional config toggle and a trash
 * button. Capture and unbind requests go out through static events, and the owner feeds the
 * capture status and progress back in through UpdateButtonState and UpdatePoseProgress. The config
 * panel, when one exists, shares the middle area with the capture button, and SetIsConfigOpened
 * shows one or the other.
 */
using CytaZo.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
	public class SelectedPose : VisualElement, System.IDisposable
	{
		/// <summary>
		/// Static, so every instance raises the same two events, and subscribers tell poses apart
		/// by the glove-button pair passed in.
		/// </summary>
		public static System.Action<ProfileGloveButton> CapturePose;
		public static System.Action<ProfileGloveButton> UnbindPose;

		private const string CAPTURE_LABEL = "Bind Pose";
		private const string CAPTURING_LABEL = "Binding";
		private const string TUNE_LABEL = "Tune";

		private const string SELECTED_POSE_SEGMENT_CLASS = "selected-pose-segment";

		/// <summary>
		/// Not readonly because UpdateJoystickButton can swap it. The capture and trash handlers
		/// read the field when clicked, so they use the swapped value.
		/// </summary>
		private ProfileGloveButton _profileGloveButton;

		private readonly UiButton _capturePoseButton;

		private readonly VisualElement _configContainer;

		private readonly UiButton _configButton;
		/// <summary>
		/// Reads true only while the config container is shown. Only SetIsConfigOpened changes it.
		/// </summary>
		public bool IsConfigOpen { get; private set; }
		private readonly UiButton _trashButton;

		private readonly ProgressBar _captureProgress;

		public SelectedPose(ProfileGlove glove, ControllerButtonDisplayData buttonData)
		{
			// This is set before anything else because GetConfigType, called later in the
			// constructor, reads its Glove.
			_profileGloveButton = ProfileGloveButton.FromButton(glove, buttonData.Button);
			AddToClassList("flex-grow");
			AddToClassList("selected-pose");

			{
				var segment = ElementFactory.Create(SELECTED_POSE_SEGMENT_CLASS, "direction-row", "left");
				// Buttons that are a combination of inputs get a single combined label in place of
				// the icon and text pair.
				if (ControllerButtonUtils.MultiButtonInputs.ContainsKey(buttonData.Button))
				{
					segment.AddToClassList("justify-center");
					segment.Add(ControllerButtonDisplayData.GetMultiButtonLabel(buttonData.Button, glove.Handedness));
				}
				else
				{
					var icon = ElementFactory.Create<VisualElement>("ss-icon");
					icon.AddToClassList(buttonData.IconClassName(buttonData.Button, glove.Handedness));
					segment.Add(icon);

					var label = ElementFactory.Create<Label>("ss-label", "font-size-medium");
					label.text = LocalizeText.Get(buttonData.Label);
					segment.Add(label);
				}
				Add(segment);
			}

			AddDivider();

			VisualElement middleSegment;
			{
				var segment = ElementFactory.Create("middle");
				middleSegment = segment;
				// The "Capture" text shows only until UpdateButtonState first runs, which swaps in
				// a localized label and icon for each status.
				_capturePoseButton = new UiButton("Capture", InvokeCapturePose, "icon-capture");
				_capturePoseButton.focusable = false;
				_capturePoseButton.SetDisplay(true);
				segment.Add(_capturePoseButton);

				_captureProgress = ElementFactory.Create<ProgressBar>("ss-capture-progress");
				segment.Add(_captureProgress);

				Add(segment);
			}

			AddDivider();

			{
				var segment = ElementFactory.Create(SELECTED_POSE_SEGMENT_CLASS, "right");

				// Only the joystick axes and buttons with a scalar sensitivity entry get a config
				// panel. For all other buttons, _configContainer and _configButton stay null,
				// which is why later calls on them use ?.
				if (buttonData.Button == ControllerButton.JOYSTICK_AXES || ModelPostProcessing.ScalarSensitivity.ContainsKey(buttonData.Button))
				{
					_configContainer = ElementFactory.Create<VisualElement>("config-container");
					_configContainer.contentContainer.Add(GetConfigType(buttonData.Button, _profileGloveButton.Glove.Handedness));
					_configContainer.SetDisplay(false);
					// The panel goes into the middle segment, not the right one, so that it can
					// take the capture button's place when opened.
					middleSegment.Add(_configContainer);
					_configButton = new UiButton("", ToggleConfig, "icon-config", UiButton.ToggleMode.TWO_WAY);
					_configButton.SetLabelDisplay(false);
					segment.Add(_configButton);
				}

				_trashButton = new UiButton("", () => UnbindPose?.Invoke(_profileGloveButton), "icon-trash", UiButton.ToggleMode.NO_TOGGLE, 3f / 4f);
				_trashButton.SetLabelDisplay(false);
				_trashButton.AddToClassList("danger");
				segment.Add(_trashButton);
				Add(segment);
			}

			tabIndex = Utils.GetSequentialTabIndex();
		}

		private VisualElement GetConfigType(ControllerButton button, Handedness handedness)
		{
			if (button == ControllerButton.JOYSTICK_AXES)
			{
				var container = new VisualElement();
				container.Add(new JoystickDpadToggle(_profileGloveButton.Glove.Handedness));
				container.Add(new DeadzoneSlider(_profileGloveButton.Glove.Handedness));
				return container;
			}

			if (ModelPostProcessing.ScalarSensitivity.ContainsKey(button))
			{
				return new ScalarSensitivitySlider(button, handedness);
			}

			// The constructor calls this only under the same two conditions, so this throw is
			// reached only by a new caller that passes some other button.
			throw new System.ArgumentException($"No configuration for button {button}");
		}

		public void InvokeCapturePose()
		{
			CapturePose?.Invoke(_profileGloveButton);
		}

		/// <summary>
		/// Trash is enabled only in CAPTURED, so an uncaptured pose cannot be unbound. While
		/// CAPTURING, every control is disabled and only the progress bar is visible.
		/// </summary>
		public void UpdateButtonState(PoseCaptureStatus state)
		{
			switch (state)
			{
				case PoseCaptureStatus.UNCAPTURED:
					_capturePoseButton.UpdateIcon("icon-capture");
					_capturePoseButton.UpdateLabel(LocalizeText.Get(CAPTURE_LABEL));
					_capturePoseButton.SetEnabled(true);
					_captureProgress.visible = false;

					_configButton?.SetEnabled(true);
					_trashButton?.SetEnabled(false);
					break;
				case PoseCaptureStatus.CAPTURING:
					_capturePoseButton.UpdateIcon("icon-capturing");
					_capturePoseButton.UpdateLabel(LocalizeText.Get(CAPTURING_LABEL));
					_capturePoseButton.SetEnabled(false);
					_captureProgress.visible = true;

					_configButton?.SetEnabled(false);
					_trashButton?.SetEnabled(false);
					break;
				case PoseCaptureStatus.CAPTURED:
					_capturePoseButton.UpdateIcon("icon-tune");
					_capturePoseButton.UpdateLabel(LocalizeText.Get(TUNE_LABEL));
					_capturePoseButton.SetEnabled(true);
					_captureProgress.visible = false;

					_configButton?.SetEnabled(true);
					_trashButton?.SetEnabled(true);
					break;
				// Any other status leaves the controls exactly as they were.
				default:
					break;
			}
		}

		public void UpdatePoseProgress(float progress)
		{
			_captureProgress.value = progress;
		}

		/// <summary>
		/// The config panel and the capture button never show together. Opening the config hides
		/// capture, and closing it shows capture again.
		/// </summary>
		public void SetIsConfigOpened(bool isConfigOpened)
		{
			IsConfigOpen = isConfigOpened;
			_configButton?.SetToggle(IsConfigOpen);
			_configContainer?.SetDisplay(IsConfigOpen);
			_capturePoseButton?.SetDisplay(!IsConfigOpen);
		}

		public void UpdateJoystickButton(ProfileGloveButton button)
		{
			// This passes only when both the new and the current buttons are JOYSTICK_AXES. Any
			// other pair throws.
			if (button.Button != ControllerButton.JOYSTICK_AXES || button.Button != _profileGloveButton.Button)
			{
				throw new System.ArgumentException($"Cannot update button {button.Button} on pose with button {_profileGloveButton.Button}");
			}
			Debug.Log($"Updating SelectedPose button from ${_profileGloveButton} to ${button}");
			_profileGloveButton = button;
		}

		// -------- Functions --------

		private void ToggleConfig()
		{
			SetIsConfigOpened(!IsConfigOpen);
		}

		private void AddDivider()
		{
			Add(ElementFactory.Create<VisualElement>("vertical-divider", "primary-divider"));
		}

		private void OnDetachFromPanel(DetachFromPanelEvent evt)
		{
			Dispose();
		}

		/// <summary>
		/// The element is hidden and dropped from focus and tab order. It is not removed from its
		/// parent.
		/// </summary>
		public virtual void Dispose()
		{
			tabIndex = -1;
			visible = false;
			focusable = false;
			UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
		}
	}
}
