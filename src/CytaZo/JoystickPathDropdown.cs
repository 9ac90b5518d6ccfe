/*
 * Shows a labelled dropdown of every JoystickTargetPath.Type name and keeps it in step with
 * PoseState.BaseJoystickPath. A user pick is turned back into the enum and raised through the
 * static OnUserChangedJoystickPath event.
 */
using System;
using R3;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class JoystickPathDropdown : VisualElement, IDisposable
    {
        public static event Action<JoystickTargetPath.Type> OnUserChangedJoystickPath;

        private readonly DropdownField _pathSelection;
        private readonly IDisposable _subscription;

        public JoystickPathDropdown()
        {
            AddToClassList("direction-row");
            AddToClassList("settings-option");
            Label label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = "Joystick Path";
            Add(label);
            style.width = new StyleLength(Length.Percent(100));

            _pathSelection = new DropdownField();

            // Enum.GetValues yields members in order of their underlying values. Choice positions
            // therefore match the values only when they run 0, 1, 2 without gaps, and both the
            // initial index and the reverse mapping rely on that.
            foreach (JoystickTargetPath.Type path in Enum.GetValues(typeof(JoystickTargetPath.Type)))
            {
                _pathSelection.choices.Add(path.ToString());
            }

            _pathSelection.index = (int)PoseState.BaseJoystickPath.Value;
            _pathSelection.focusable = false;
            Add(_pathSelection);

            // External changes set the text without notify, so only user picks raise
            // OnUserChangedJoystickPath.
            _subscription = PoseState.BaseJoystickPath.DistinctUntilChanged().Subscribe(p =>
                                                                                        {
                                                                                            _pathSelection.SetValueWithoutNotify(
                                                                                                p.ToString());
                                                                                        });

            _pathSelection.RegisterValueChangedCallback(OnDropdownValueChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnDropdownValueChanged(ChangeEvent<string> evt)
        {
            // The choice's position is cast back to the enum: picking the third name gives index 2
            // and the member whose value is 2.
            var chosenPath = (JoystickTargetPath.Type)_pathSelection.choices.IndexOf(evt.newValue);

            OnUserChangedJoystickPath?.Invoke(chosenPath);
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _pathSelection.UnregisterValueChangedCallback(OnDropdownValueChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
