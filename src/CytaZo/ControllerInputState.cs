using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// The controller a glove's frame plays: the state of every button.
    /// </summary>
    public class ControllerInputState
    {
        /// <summary>
        /// The buttons with an analogue value, each with a sensitivity in ModelPostProcessing.
        /// </summary>
        public static readonly IReadOnlyList<ControllerButton> ScalarButtons = new[]
        {
            ControllerButton.GRIP, ControllerButton.TRIGGER, ControllerButton.PINCH
        };

        public readonly struct ButtonState
        {
            public bool IsPressed { get; }

            /// <summary>
            /// 0..1, how far the hand is from idle towards the button's pose.
            /// </summary>
            public float Scalar { get; }

            public Vector2 Axes { get; }

            /// <summary>
            /// 0..100, how long the button has been held.
            /// </summary>
            public float HeldProgress { get; }

            public ButtonState(bool isPressed, float scalar, Vector2 axes, float heldProgress)
            {
                IsPressed = isPressed;
                Scalar = scalar;
                Axes = axes;
                HeldProgress = heldProgress;
            }
        }

        private readonly IReadOnlyDictionary<ControllerButton, ButtonState> _buttonStates;

        /// <summary>
        /// True while the hand's articulation window is open, so its poses are not sent as controller
        /// input.
        /// </summary>
        public bool IsControllerOutputDisabled { get; }

        public ControllerInputState(IReadOnlyDictionary<ControllerButton, ButtonState> buttonStates, bool isControllerOutputDisabled)
        {
            _buttonStates = buttonStates;
            IsControllerOutputDisabled = isControllerOutputDisabled;
        }

        public ButtonState GetButtonState(ControllerButton button)
        {
            return _buttonStates.TryGetValue(button, out var state) ? state : default;
        }

        public bool IsPressed(ControllerButton button) => GetButtonState(button).IsPressed;

        /// <summary>
        /// The buttons a recognised pose presses: the pose's own button and, for a combination, its
        /// singles.
        /// </summary>
        public static IReadOnlyCollection<ControllerButton> PressedButtons(ControllerButton pose)
        {
            return ControllerButtonUtils.Singles(pose).Append(pose).ToHashSet();
        }
    }
}
