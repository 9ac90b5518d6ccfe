/*
 * Base element for a labelled slider tied to one hand. It builds a label and a non-focusable
 * Slider inside a config-slider section and leaves their text, range and bindings to subclasses
 * through the protected fields. Detaching from the panel calls the virtual Dispose, which
 * subclasses can extend to release their own resources.
 */
using System;
using JetBrains.Annotations;
using UnityEngine.UIElements;

namespace CytaZo
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class ConfigSlider : VisualElement, IDisposable
    {
        protected readonly Handedness _handedness;

        protected readonly Label _label;
        protected readonly Slider _slider;

        public ConfigSlider(Handedness handedness)
        {
            AddToClassList("config-slider-container");

            _handedness = handedness;

            var section = new VisualElement();
            section.AddToClassList("config-slider");

            _label = ElementFactory.Create<Label>(new[] { "ss-label", "config-label" });
            section.Add(_label);

            _slider = new Slider
            {
                focusable = false
            };
            section.Add(_slider);

            Add(section);

            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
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
