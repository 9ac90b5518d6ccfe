using UnityEngine.UIElements;

namespace CytaZo
{
    public enum ViewportType
    {
        USER,
        ARTICULATION
    }

    /// <summary>
    /// The area where the renderer shows that hand: the user's live hand, or the animation being
    /// previewed. Overlays such as the recalibrate buttons are added as children.
    /// </summary>
    public class HandViewport : VisualElement
    {
        public HandViewport(Handedness handedness, ViewportType viewportType)
        {
            AddToClassList("hand-viewport");
            AddToClassList(handedness == Handedness.LEFT ? "hand-viewport-left" : "hand-viewport-right");
            AddToClassList(viewportType == ViewportType.USER ? "hand-viewport-user" : "hand-viewport-articulation");
            pickingMode = PickingMode.Ignore;
        }
    }
}
