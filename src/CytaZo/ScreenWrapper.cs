/*
 * Base screen element: subclasses place children in _content. Detaching from the panel calls the
 * virtual Dispose, so a subclass override, such as one that unsubscribes extra handlers, also runs
 * on detach.
 */
using System;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class ScreenWrapper : VisualElement, IDisposable
    {
        protected VisualElement _content;

        public ScreenWrapper()
        {
            AddToClassList("screen-wrapper");
            _content = ElementFactory.Create<VisualElement>("wrapper-content");
            Add(_content);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        protected void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
