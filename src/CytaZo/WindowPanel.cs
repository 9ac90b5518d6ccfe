using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// Base of the windows: an overlay over its parent holding a bordered window with a header
    /// (icon and title), a body and a footer. Subclasses fill the protected parts.
    /// </summary>
    public class WindowPanel : VisualElement, IDisposable
    {
        protected readonly Label _title;
        protected readonly VisualElement _icon;
        protected readonly VisualElement _headerContent;
        protected readonly VisualElement _windowBorder;
        protected readonly VisualElement _bodyContent;
        protected readonly VisualElement _footerContent;

        /// <param name="darkenBackground">Shades whatever lies behind the window.</param>
        /// <param name="showFooter">Shows the footer row, where the windows put their buttons.</param>
        /// <param name="fillParent">Stretches the window over its whole parent instead of
        /// centring it at its own size.</param>
        public WindowPanel(bool darkenBackground, bool showFooter, bool fillParent = false)
        {
            AddToClassList("window-panel");
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;
            if (darkenBackground)
            {
                AddToClassList("darken-background");
                style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
            }

            _windowBorder = ElementFactory.Create("window-border");
            if (fillParent)
            {
                _windowBorder.AddToClassList("window-fill");
                _windowBorder.style.width = Length.Percent(100);
                _windowBorder.style.height = Length.Percent(100);
            }
            Add(_windowBorder);

            _headerContent = ElementFactory.Create("window-header", "direction-row");
            _icon = ElementFactory.Create("ss-icon", "window-icon");
            _headerContent.Add(_icon);
            _title = ElementFactory.Create<Label>("ss-label", "window-title");
            _headerContent.Add(_title);
            _windowBorder.Add(_headerContent);

            _bodyContent = ElementFactory.Create("window-body");
            _windowBorder.Add(_bodyContent);

            _footerContent = ElementFactory.Create("window-footer", "direction-row", "flex-end");
            _footerContent.SetDisplay(showFooter);
            _windowBorder.Add(_footerContent);
        }

        /// <summary>
        /// Takes the window off the screen.
        /// </summary>
        public virtual void Dispose()
        {
            RemoveFromHierarchy();
        }
    }
}
