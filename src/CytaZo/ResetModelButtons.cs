/*
 * Builds a labelled column of three danger-styled reset buttons. Each button raises the static
 * ResetModel event with its own fixed set of ModelId.Type values.
 */
using System;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class ResetModelButtons : VisualElement, IDisposable
    {
        public delegate void TargetModelToReset(params ModelId.Type[] targetTypes);

        public static event TargetModelToReset ResetModel;

        public ResetModelButtons()
        {
            AddToClassList("settings-option");
            AddToClassList("direction-column");
            Label label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = "Reset";
            Add(label);

            var buttonContainer = ElementFactory.Create<VisualElement>("reset-buttons-container");
            // Each button's lambda captures the params array built for it here, so a click always
            // sends the same types: GESTURE and JOYSTICK for Bindings, ARTICULATION_BENDS for
            // Animation.
            buttonContainer.Add(GenerateResetButton("Bindings", ModelId.Type.GESTURE, ModelId.Type.JOYSTICK));
            buttonContainer.Add(GenerateResetButton("Animation", ModelId.Type.ARTICULATION_BENDS));
            // No types are passed for Both, so its handlers receive a zero-length array rather
            // than null.
            buttonContainer.Add(GenerateResetButton("Both"));
            Add(buttonContainer);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private VisualElement GenerateResetButton(string labelText, params ModelId.Type[] targetTypes)
        {
            var resetButton = new UiButton(labelText, () => ResetModel?.Invoke(targetTypes), "icon-trash", UiButton.ToggleMode.NO_TOGGLE, 0.75f);
            resetButton.AddToClassList("self-center");
            resetButton.AddToClassList("danger");
            resetButton.AddToClassList("vertical-button-spacing");

            return resetButton;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
