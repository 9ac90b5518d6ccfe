/*
 * Shows a live battery readout for one hand. The constructor builds an icon and a percentage
 * label, then subscribes to the glove dictionary and passes each new battery value to
 * UpdateBattery. The subscription lasts until the element leaves its panel; Dispose then ends it
 * and unhooks the detach callback.
 */
using System;
using System.Linq;
using R3;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// The battery level of the glove paired to one hand, as an icon and a percentage.
    /// </summary>
    public class BatteryDisplay : VisualElement, IDisposable
    {
        private readonly VisualElement _icon;
        private readonly Label _percent;
        private readonly IDisposable _subscription;

        public BatteryDisplay(Handedness handedness)
        {
            AddToClassList("status-container");
            AddToClassList("battery-display");

            _icon = ElementFactory.Create("ss-icon", "battery-icon");
            Add(_icon);
            _percent = ElementFactory.Create<Label>("ss-label", "font-size-small");
            Add(_percent);

            // Takes the first paired glove of this hand. With none, the value is null, which
            // clears the label. DistinctUntilChanged skips redraws while the level repeats.
            _subscription = BleManager.RealityGloves
                .Select(gloves => gloves.Values.FirstOrDefault(x => x.Handedness == handedness && x.IsPaired)?.BatteryPercent)
                .DistinctUntilChanged()
                .Subscribe(UpdateBattery);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void UpdateBattery(byte? batteryPercent)
        {
            _percent.text = batteryPercent.HasValue ? $"{batteryPercent}%" : "";
            // A quarter or less counts as low.
            var isLow = batteryPercent.HasValue && batteryPercent <= 25;
            // At 25 both the icon and the label get the danger class; at 26, or with no glove, it
            // is removed.
            _icon.EnableInClassList("danger", isLow);
            _percent.EnableInClassList("danger", isLow);
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
