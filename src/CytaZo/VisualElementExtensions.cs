using UnityEngine.UIElements;

namespace CytaZo
{
    public static class VisualElementExtensions
    {
        /// <summary>
        /// Shows the element in the layout (display flex) or takes it out (display none).
        /// </summary>
        public static void SetDisplay(this VisualElement element, bool display)
        {
            element.style.display = display ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
