/*
 * Builds UI Toolkit elements of any type with a parameterless constructor and tags them with the
 * given style classes; the untyped Create forwards to the generic one.
 */
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// Creates elements with their style classes already added.
    /// </summary>
    public static class ElementFactory
    {
        public static VisualElement Create(params string[] classNames)
        {
            return Create<VisualElement>(classNames);
        }

        public static T Create<T>(params string[] classNames) where T : VisualElement, new()
        {
            var element = new T();
            // Classes are added in the order given; an empty list gives a bare element.
            foreach (var className in classNames)
            {
                element.AddToClassList(className);
            }

            return element;
        }
    }
}
