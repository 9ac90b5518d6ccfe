/*
 * Holds per-hand tuning tables for the model's output and the UI controls that edit them.
 * ApplyScalarSensitivity and ApplyJoystick read the tables afresh on each call, so a change made
 * through a slider or the toggle takes effect on the next value processed. Each control shows the
 * table's current entry for its hand without sending a change event. It writes the table whenever
 * the user changes it, and it unregisters its callbacks in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// Each hand's tuning of the model's output: the scalar buttons' sensitivities, the joystick's
    /// deadzone and its d-pad mode.
    /// </summary>
    public static class ModelPostProcessing
    {
        /// <summary>
        /// A factor of 1 leaves the scalar unchanged apart from the 0..1 clamp.
        /// </summary>
        public const float DEFAULT_SCALAR_SENSITIVITY = 1f;
        /// <summary>
        /// With 0.1, axes of length below 0.1 give Vector2.zero.
        /// </summary>
        public const float DEFAULT_DEADZONE = 0.1f;

        /// <summary>
        /// Scalar button -> hand -> the factor its Scalar is multiplied by (then kept within 0..1).
        /// </summary>
        public static readonly IReadOnlyDictionary<ControllerButton, Dictionary<Handedness, float>> ScalarSensitivity =
            ControllerInputState.ScalarButtons.ToDictionary(button => button, _ => PerHand(DEFAULT_SCALAR_SENSITIVITY));

        /// <summary>
        /// Axes shorter than this read as the centre.
        /// </summary>
        public static readonly Dictionary<Handedness, float> Deadzone = PerHand(DEFAULT_DEADZONE);

        /// <summary>
        /// When on, the joystick gives only the four full directions, like a d-pad.
        /// </summary>
        public static readonly Dictionary<Handedness, bool> JoystickDpad = PerHand(false);

        /// <summary>
        /// Example: scalar 0.6 with sensitivity 2 gives 1.2, which is clamped to 1; with
        /// sensitivity 0.5 it gives 0.3. The outer table only has keys for
        /// ControllerInputState.ScalarButtons, so any other button throws on lookup. A hand missing
        /// from the inner table falls back to the default.
        /// </summary>
        public static float ApplyScalarSensitivity(ControllerButton button, Handedness handedness, float scalar)
        {
            return Mathf.Clamp(scalar * ScalarSensitivity[button].GetValueOrDefault(handedness, DEFAULT_SCALAR_SENSITIVITY), 0f, 1f);
        }

        public static Vector2 ApplyJoystick(Handedness handedness, Vector2 axes)
        {
            // Example: axes (0.06, 0.08) have length 0.1, which is not below the default deadzone
            // of 0.1, so they pass through.
            var magnitude = MathF.Sqrt(axes.x * axes.x + axes.y * axes.y);
            if (magnitude < Deadzone.GetValueOrDefault(handedness, DEFAULT_DEADZONE))
            {
                return Vector2.zero;
            }
            // GetValueOrDefault gives false for a hand with no entry, so that hand gets free axes.
            if (!JoystickDpad.GetValueOrDefault(handedness))
            {
                return axes;
            }
            // The larger component wins, and a tie goes to x. For example, (0.5, 0.5) gives (1, 0)
            // and (-0.2, 0.7) gives (0, 1).
            return MathF.Abs(axes.x) >= MathF.Abs(axes.y)
                ? new Vector2(MathF.Sign(axes.x), 0)
                : new Vector2(0, MathF.Sign(axes.y));
        }

        /// <summary>
        /// Each call builds a new dictionary, so the tables never share one instance.
        /// </summary>
        private static Dictionary<Handedness, T> PerHand<T>(T value) => new()
        {
            { Handedness.LEFT, value },
            { Handedness.RIGHT, value }
        };
    }

    /// <summary>
    /// The sensitivity of a scalar button of one hand.
    /// </summary>
    public class ScalarSensitivitySlider : ConfigSlider
    {
        /// <summary>
        /// Sensitivity is limited to between halving and doubling the scalar.
        /// </summary>
        public const float MIN = 0.5f;
        public const float MAX = 2f;

        private readonly ControllerButton _button;

        public ScalarSensitivitySlider(ControllerButton button, Handedness handedness) : base(handedness)
        {
            _button = button;
            _label.text = LocalizeText.Get("Sensitivity");
            _slider.lowValue = MIN;
            _slider.highValue = MAX;
            // SetValueWithoutNotify shows the stored value without firing OnValueChanged, so
            // opening the slider writes nothing back.
            _slider.SetValueWithoutNotify(ModelPostProcessing.ScalarSensitivity[button][handedness]);
            _slider.RegisterValueChangedCallback(OnValueChanged);
        }

        private void OnValueChanged(ChangeEvent<float> evt)
        {
            ModelPostProcessing.ScalarSensitivity[_button][_handedness] = evt.newValue;
        }

        public override void Dispose()
        {
            // Unhooks the handler before the base class tidies up.
            _slider.UnregisterValueChangedCallback(OnValueChanged);
            base.Dispose();
        }
    }

    /// <summary>
    /// The joystick deadzone of one hand.
    /// </summary>
    public class DeadzoneSlider : ConfigSlider
    {
        /// <summary>
        /// The deadzone can reach 0.9 but never the full unit length.
        /// </summary>
        public const float MAX = 0.9f;

        public DeadzoneSlider(Handedness handedness) : base(handedness)
        {
            _label.text = LocalizeText.Get("Deadzone");
            _slider.lowValue = 0f;
            _slider.highValue = MAX;
            _slider.SetValueWithoutNotify(ModelPostProcessing.Deadzone[handedness]);
            _slider.RegisterValueChangedCallback(OnValueChanged);
        }

        private void OnValueChanged(ChangeEvent<float> evt)
        {
            ModelPostProcessing.Deadzone[_handedness] = evt.newValue;
        }

        public override void Dispose()
        {
            _slider.UnregisterValueChangedCallback(OnValueChanged);
            base.Dispose();
        }
    }

    /// <summary>
    /// Switches one hand's joystick between free axes and d-pad directions.
    /// </summary>
    public class JoystickDpadToggle : VisualElement, IDisposable
    {
        private readonly Handedness _handedness;
        private readonly Toggle _toggle;

        public JoystickDpadToggle(Handedness handedness)
        {
            _handedness = handedness;
            AddToClassList("config-toggle-container");

            var label = ElementFactory.Create<Label>("ss-label", "config-label");
            label.text = LocalizeText.Get("D-Pad");
            Add(label);

            _toggle = ElementFactory.Create<Toggle>();
            _toggle.focusable = false;
            // Shows the stored mode without raising a change, so building the toggle leaves the
            // table as it was.
            _toggle.SetValueWithoutNotify(ModelPostProcessing.JoystickDpad[handedness]);
            _toggle.RegisterValueChangedCallback(OnValueChanged);
            Add(_toggle);

            // Removing the toggle from its panel disposes it and so unhooks both callbacks.
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnValueChanged(ChangeEvent<bool> evt)
        {
            ModelPostProcessing.JoystickDpad[_handedness] = evt.newValue;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _toggle.UnregisterValueChangedCallback(OnValueChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
