using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// How a button is shown: its label key and its icon.
    /// </summary>
    public class ControllerButtonDisplayData
    {
        private static readonly IReadOnlyDictionary<ControllerButton, string> SingleLabels = new Dictionary<ControllerButton, string>
        {
            { ControllerButton.IDLE, "Idle" },
            { ControllerButton.GRIP, "Grip" },
            { ControllerButton.TRIGGER, "Trigger" },
            { ControllerButton.BUTTON_1, "Button 1" },
            { ControllerButton.BUTTON_2, "Button 2" },
            { ControllerButton.MENU, "Menu" },
            { ControllerButton.JOYSTICK_AXES, "Joystick" },
            { ControllerButton.PINCH, "Pinch" },
            { ControllerButton.PINKY_TOUCH, "Pinky Touch" }
        };

        public ControllerButton Button { get; }

        /// <summary>
        /// The localization key of a single button; a combination joins its singles' keys with " + ".
        /// </summary>
        public string Label { get; }

        public ControllerButtonDisplayData(ControllerButton button)
        {
            Button = button;
            Label = string.Join(" + ", ControllerButtonUtils.Singles(button).Select(x => SingleLabels[x]));
        }

        public string IconClassName(ControllerButton button, Handedness handedness) => IconClass(button, handedness);

        /// <summary>
        /// The icons of a combination's singles joined by "+" labels, in one row.
        /// </summary>
        public static VisualElement GetMultiButtonLabel(ControllerButton button, Handedness handedness)
        {
            var row = ElementFactory.Create("direction-row", "multi-button-label");
            var singles = ControllerButtonUtils.Singles(button);
            for (var i = 0; i < singles.Length; i++)
            {
                if (i > 0)
                {
                    var plus = ElementFactory.Create<Label>("ss-label", "multi-button-plus");
                    plus.text = "+";
                    row.Add(plus);
                }
                var icon = ElementFactory.Create<VisualElement>("ss-icon");
                icon.AddToClassList(IconClass(singles[i], handedness));
                row.Add(icon);
            }
            return row;
        }

        /// <summary>
        /// Icons differ per hand (a controller's face buttons are named differently on each side),
        /// e.g. "icon-button-1-left".
        /// </summary>
        private static string IconClass(ControllerButton button, Handedness handedness) =>
            $"icon-{button.ToString().ToLowerInvariant().Replace('_', '-')}-{handedness.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// The capture state of one button of a glove.
    /// </summary>
    public class PoseControllerButton
    {
        public ControllerButtonDisplayData ButtonDisplayData { get; }

        public PoseCaptureStatus State { get; }

        /// <summary>
        /// 0..100 while capturing.
        /// </summary>
        public float CaptureProgress { get; }

        public PoseControllerButton(ControllerButtonDisplayData buttonDisplayData, PoseCaptureStatus state, float captureProgress)
        {
            ButtonDisplayData = buttonDisplayData;
            State = state;
            CaptureProgress = captureProgress;
        }
    }
}
