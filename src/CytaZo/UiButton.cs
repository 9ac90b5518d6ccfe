using System;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// A button with an icon and a label. The label can be hidden so only the icon shows, and the
    /// button can be a toggle, shown by the "toggled" class.
    /// </summary>
    public class UiButton : Button
    {
        public enum ToggleMode
        {
            /// <summary>A plain button.</summary>
            NO_TOGGLE,
            /// <summary>A click turns it on; only code turns it off again.</summary>
            ONE_WAY,
            /// <summary>Each click flips it.</summary>
            TWO_WAY
        }

        private const float ICON_SIZE = 24f;

        private readonly VisualElement _icon;
        private readonly Label _label;
        private readonly ToggleMode _mode;
        private readonly Action _onClick;
        private string _iconClass;
        private bool _isToggled;

        /// <summary>
        /// The width measured while the label showed; the header adds these up to decide whether
        /// the labels fit.
        /// </summary>
        public float ExpandedWidth { get; private set; }

        /// <summary>
        /// The width measured while only the icon showed.
        /// </summary>
        public float CollapsedWidth { get; private set; }

        /// <param name="iconScale">The icon's size relative to the standard icon; 0 leaves the
        /// button without an icon.</param>
        public UiButton(string text, Action onClick, string iconClass, ToggleMode mode = ToggleMode.NO_TOGGLE, float iconScale = 1f)
        {
            _onClick = onClick;
            _mode = mode;
            AddToClassList("ss-button");
            AddToClassList("ui-button");

            _icon = ElementFactory.Create("ss-icon", "ui-button-icon");
            _icon.pickingMode = PickingMode.Ignore;
            _icon.style.width = ICON_SIZE * iconScale;
            _icon.style.height = ICON_SIZE * iconScale;
            _icon.SetDisplay(iconScale > 0);
            Add(_icon);
            UpdateIcon(iconClass);

            _label = ElementFactory.Create<Label>("ss-label", "ui-button-label");
            _label.pickingMode = PickingMode.Ignore;
            Add(_label);
            UpdateLabel(text);

            clicked += OnClicked;
            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        private void OnClicked()
        {
            switch (_mode)
            {
                case ToggleMode.ONE_WAY:
                    SetToggle(true);
                    break;
                case ToggleMode.TWO_WAY:
                    SetToggle(!_isToggled);
                    break;
            }

            _onClick?.Invoke();
        }

        public void UpdateLabel(string text)
        {
            _label.text = text;
        }

        public void UpdateIcon(string iconClass)
        {
            if (!string.IsNullOrEmpty(_iconClass))
            {
                _icon.RemoveFromClassList(_iconClass);
            }

            _iconClass = iconClass;
            if (!string.IsNullOrEmpty(_iconClass))
            {
                _icon.AddToClassList(_iconClass);
            }
        }

        public void SetLabelDisplay(bool display)
        {
            _label.SetDisplay(display);
        }

        public void SetToggle(bool isToggled)
        {
            _isToggled = isToggled;
            EnableInClassList("toggled", isToggled);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            if (_label.style.display == DisplayStyle.None)
            {
                CollapsedWidth = evt.newRect.width;
            }
            else
            {
                ExpandedWidth = evt.newRect.width;
            }
        }
    }
}
