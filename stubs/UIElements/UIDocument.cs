// Stands for UnityEngine.UIElements.UIDocument: its rootVisualElement (built by the scripts in
// code, no UXML) sits on a panel while the component is enabled.
namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        private Panel _panel;
        private VisualElement _rootVisualElement;

        public VisualElement rootVisualElement => _rootVisualElement ??= new VisualElement();

        private void OnEnable()
        {
            _panel ??= new Panel();
            _panel.visualTree.Add(rootVisualElement);
        }

        private void OnDisable()
        {
            _rootVisualElement?.RemoveFromHierarchy();
        }
    }
}
