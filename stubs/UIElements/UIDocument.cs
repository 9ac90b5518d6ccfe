// Stands for UnityEngine.UIElements.UIDocument: the component whose rootVisualElement sits on a
// panel while it is enabled. Enabling puts the root on the panel (AttachToPanelEvent through the
// tree), disabling or destroying takes it off (DetachFromPanelEvent). There is no UXML asset: the
// root starts empty and the scripts build the tree in code.
namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        private Panel _panel;
        private VisualElement _rootVisualElement;

        public float sortingOrder { get; set; }

        public IPanel panel => _panel;

        public VisualElement rootVisualElement => _rootVisualElement ??= new VisualElement { name = gameObject.name + "-container" };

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
