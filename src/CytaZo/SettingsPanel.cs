using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class SettingsPanel : WindowPanel
    {
        /// <summary>
        /// The params array lets one reset button name several model types, and every subscriber
        /// receives the whole set in one call.
        /// </summary>
        public delegate void TargetModelToReset(params ModelId.Type[] targetTypes);

        public static event TargetModelToReset ResetModel;
        public static Action<bool> SetOpenSettings;
        /// <summary>
        /// These subjects are static, so any code can publish or observe a flag change without
        /// holding a panel reference, and they outlive every panel instance.
        /// </summary>
        public static R3.Subject<bool> OnAnalyticsToggleChanged = new();
        public static R3.Subject<bool> OnVmcFeatureFlagChanged = new();
        public static R3.Subject<bool> OnEarlyAccessFlagChanged = new();
        public static R3.Subject<bool> OnPinchFlagChanged = new();
        public static R3.Subject<bool> OnPinkyTouchFlagChanged = new();
        public static R3.Subject<bool> OnInternalFlagChanged = new();
        public static R3.Subject<bool> OnResetArticulationsOnCaptureFlagChanged = new();
        public static R3.Subject<bool> OnFingerSplayFlagChanged = new();
        public static R3.Subject<bool> OnStudioModeFlagChanged = new();
        public static R3.Subject<bool> ShouldSaveTrainingData = new();
        public static R3.Subject<bool> ShouldSaveQueryData = new();

        private bool _isOpen;

        private readonly IDisposable _isRealitySupportedSubscription;

        private VisualElement GenerateResetSection(
            string labelText,
            params ModelId.Type[] targetTypes
        )
        {
            var sectionContainer = ElementFactory.Create<VisualElement>("settings-option");

            var label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get(labelText);
            sectionContainer.Add(label);

            // The click captures this section's targetTypes, and it does nothing when no one has
            // subscribed to ResetModel.
            var trashButton = new UiButton(
                labelText,
                onClick: () => ResetModel?.Invoke(targetTypes),
                "icon-trash",
                UiButton.ToggleMode.NO_TOGGLE,
                0.75f
            );

            trashButton.AddToClassList("self-center");
            trashButton.AddToClassList("danger");
            sectionContainer.Add(trashButton);

            return sectionContainer;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so repeated open or close requests don't
        /// restyle the panel.
        /// </summary>
        private void SetIsOpen(bool isOpen)
        {
            if (_isOpen == isOpen)
            {
                return;
            }

            _isOpen = isOpen;
            this.SetDisplay(isOpen);
        }

        public void Dispose()
        {
            _isRealitySupportedSubscription?.Dispose();
            // SetOpenSettings is static and holds a reference to this instance, so it must be
            // removed here for the panel to be released.
            SetOpenSettings -= SetIsOpen;
            base.Dispose();
        }

        [StructLayout(LayoutKind.Auto)]
        private struct Fields
        {
            public VisualElement settingsContainer;
        }

        private void Build()
        {
            SetIsOpen(false);
        }

        private static void CreateDivider(ref Fields fields)
        {
            // The colour channels are 0–255 values scaled to Unity's 0–1 range, for example 164 /
            // 255 ≈ 0.643.
            var divider = new HorizontalDivider(2, 41.0f / 255.0f, 164.0f / 255.0f, 221.0f / 255.0f, 0.05f);
            divider.AddToClassList("margin-vertical-full");
            fields.settingsContainer.Add(divider);
        }
    }
}
