/*
 * Builds controller-button widgets for UI Toolkit. ButtonOutputBase maps selection and capture
 * status onto USS classes, and ButtonOutput adds an icon with a radial hold-progress overlay.
 * Callers push each frame's button state through SetButtonState, which toggles the pressed class
 * and sets the ring's fill. A mouse press anywhere on the element runs the click action passed in
 * at construction.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class ButtonOutput : ButtonOutputBase
    {
        private readonly VisualElement _icon;

        private readonly RadialProgress _heldProgress;

        private readonly Action _onClick;

        public ButtonOutput(string iconClassName, Action onClick)
        {
            _onClick = onClick;

            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;

            _icon = ElementFactory.Create("button-output");
            _icon.AddToClassList(iconClassName);
            Add(_icon);

            // Positioned absolutely inside the icon, so the ring overlays it and takes no layout
            // space.
            _heldProgress = new RadialProgress();
            _heldProgress.style.position = Position.Absolute;
            _icon.Add(_heldProgress);

            // Trickle-down lets this handler run before the icon or ring see the press, and the
            // action fires on mouse down rather than on release.
            RegisterCallback<MouseDownEvent>(OnClick, TrickleDown.TrickleDown);
        }

        private void OnClick(MouseDownEvent evt)
        {
            _onClick?.Invoke();
        }

        public override void SetButtonState(ControllerInputState.ButtonState buttonState)
        {
            EnableInClassList("pressed", buttonState.IsPressed);

            _heldProgress.Progress = buttonState.HeldProgress;
        }
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public abstract class ButtonOutputBase : VisualElement
    {
        private SelectedStatus _selectedStatus;

        public abstract void SetButtonState(ControllerInputState.ButtonState buttonState);

        public SelectedStatus SelectedStatus
        {
            get => _selectedStatus;
            // Each status turns on at most one of the three classes and clears the other two.
            set
            {
                _selectedStatus = value;
                EnableInClassList("selectable-button", value == SelectedStatus.SELECTABLE);
                EnableInClassList("selected-button", value == SelectedStatus.SELECTED);
                EnableInClassList("unselected-button", value == SelectedStatus.UNSELECTED);
            }
        }

        public void SetCapturedStatus(PoseCaptureStatus state)
        {
            EnableInClassList("uncaptured-button", state == PoseCaptureStatus.UNCAPTURED);
        }
    }
}
