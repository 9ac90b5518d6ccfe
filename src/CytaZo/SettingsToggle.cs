/*
 * A labelled on/off row that mirrors an observable boolean and reports user clicks through a
 * callback. Values from the observable are written without raising the change event, so only user
 * clicks reach the callback. Detaching the row from its panel disposes it.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class SettingsToggle : VisualElement, IDisposable
    {
        private readonly Toggle _toggle;
        private readonly Action<bool> _onToggleChanged;
        private readonly IDisposable _subscription;

        public SettingsToggle(
            string labelLocalizationKey,
            R3.Observable<bool> isEnabled,
            Action<bool> onToggleChanged
        )
        {
            _onToggleChanged = onToggleChanged;

            AddToClassList("settings-toggle");
            AddToClassList("settings-option");

            var label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get(labelLocalizationKey);
            Add(label);

            _toggle = ElementFactory.Create<Toggle>();
            _toggle.focusable = false;
            _toggle.RegisterValueChangedCallback(OnToggleChanged);
            Add(_toggle);

            _subscription = isEnabled.Subscribe(UpdateToggle);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnToggleChanged(ChangeEvent<bool> evt)
        {
            Debug.Log($"Settings toggle changed to {evt.newValue}");
            _onToggleChanged?.Invoke(evt.newValue);
        }

        private void UpdateToggle(bool enabled)
        {
            // Skips the write when the value already matches, for example when the source echoes
            // back the value the user just set.
            if (_toggle.value != enabled)
            {
                _toggle.SetValueWithoutNotify(enabled);
                _toggle.MarkDirtyRepaint();
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            // Stops following the source, so after detach the toggle no longer changes with it.
            _subscription.Dispose();
            _toggle.UnregisterValueChangedCallback(OnToggleChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
