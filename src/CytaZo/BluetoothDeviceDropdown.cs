/*
 * Shows a labelled dropdown, one per hand, listing the BLE gloves from BleManager.RealityGloves
 * whose handedness matches this hand or is UNKNOWN. Each time that set of gloves changes, the
 * choice list and a name-to-glove map are rebuilt together. When the user picks a glove, it is
 * looked up in the map, given this hand and raised through the static OnUserSelectedDevice event.
 * Detaching the element disposes the subscription and callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class BluetoothDeviceDropdown : VisualElement, IDisposable
    {
        private const string PLEASE_SELECT_A_GLOVE = "Select a glove from the list";
        public static event Action<RealityGloveState> OnUserSelectedDevice;

        // A map of the known devices, Key = device name and id
        private readonly Dictionary<string, RealityGloveState> _devices = new();

        private readonly DropdownField _dropdown;
        private readonly Handedness _handedness;
        private readonly IDisposable _subscription;

        public BluetoothDeviceDropdown(Handedness handedness)
        {
            _handedness = handedness;

            AddToClassList("direction-row");
            AddToClassList("settings-option");
            Label label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = $"{handedness} BLE Glove";
            Add(label);
            style.width = new StyleLength(Length.Percent(100));

            _dropdown = new DropdownField();

            _dropdown.style.flexGrow = 1.0f;
            _dropdown.style.flexShrink = 0.0f;
            _dropdown.style.overflow = Overflow.Visible;

            // Always need to have this one in. The index defaults to 0
            _dropdown.choices.Add(PLEASE_SELECT_A_GLOVE);
            _dropdown.index = 0;
            _dropdown.focusable = false;
            Add(_dropdown);

            // The list is rebuilt only when the sorted, comma-joined Uuids differ from the last
            // emission. Gloves with Uuids B and A give the key "A,B" in either order, so a reorder
            // or an IsPaired change alone keeps the old list.
            _subscription = BleManager.RealityGloves
                .Select(x =>
                    x.Values.Where(a => a.Handedness == handedness ||
                                    a.Handedness == Handedness.UNKNOWN).ToList())
                .DistinctUntilChangedBy(
                    gloves => String.Join(",", gloves.Select(g => g.Uuid).OrderBy(x => x)))
                .Subscribe(AddDevicesToDropdown);

            _dropdown.RegisterValueChangedCallback(OnDropdownValueChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void AddDevicesToDropdown(List<RealityGloveState> devices)
        {
            _devices.Clear();
            // NameAndId is the key shared by the map and the choice strings. Dictionary.Add throws
            // on a repeated key, so each glove in one emission needs a distinct NameAndId.
            devices.ForEach(x => _devices.Add(x.NameAndId(), x));

            // The placeholder is put back first, so it stays the first choice.
            _dropdown.choices.Clear();
            _dropdown.choices.Add(PLEASE_SELECT_A_GLOVE);
            devices.ForEach(x =>
            {
                Debug.Log($"Adding BLE device {x} to dropdown");

                _dropdown.choices.Add(x.NameAndId());

                // A glove already paired to this hand is selected without raising the change
                // callback, so restoring it does not re-announce it. If several gloves match, the
                // last one in the list stays selected.
                if (x.IsPaired && x.Handedness == _handedness)
                {
                    _dropdown.SetValueWithoutNotify(x.NameAndId());
                }
            });
        }

        private void OnDropdownValueChanged(ChangeEvent<string> evt)
        {
            // The placeholder is not a key in _devices, so it must be skipped before the lookup.
            if (evt.newValue != PLEASE_SELECT_A_GLOVE)
            {
                var chosenGlove = _devices[evt.newValue];
                chosenGlove.Handedness = _handedness; // Explicitly set the glove handedness chosen by user
                OnUserSelectedDevice?.Invoke(chosenGlove);
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _dropdown.UnregisterValueChangedCallback(OnDropdownValueChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
