/*
 * Builds a labelled integer input that shows an externally supplied NumberState and reports the
 * user's committed value through the numberChanged callback. The observable drives the display: a
 * success status writes the number into the field silently, and an error status shows a localized
 * message beneath it. While the field has focus, a hint label and an "unsubmitted" class mark the
 * entry as pending. Detaching disposes the subscription and all callbacks.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

#pragma warning disable CA1806, IDE0058

namespace CytaZo
{
    public class NumberField : VisualElement, IDisposable
    {
        private readonly IntegerField _numberField;
        private readonly Label _updateLabel;
        private readonly Action<int> _numberChanged;
        private readonly IDisposable _subscription;

        public NumberField(string labelLocalizationKey, Observable<NumberState> numberState, Action<int> numberChanged)
        {
            _numberChanged = numberChanged;

            AddToClassList("settings-toggle");
            AddToClassList("settings-option");
            Label label = ElementFactory.Create<Label>("ss-label", "settings-label");
            label.text = LocalizeText.Get(labelLocalizationKey);
            Add(label);

            // With isDelayed set, a value change fires only when editing is committed, such as on
            // Enter or losing focus, not on each keystroke. maxLength caps the typed text at five
            // characters.
            _numberField = new IntegerField
                    {
                        isDelayed = true,
                        maxLength = 5,
                    };
            _numberField.AddToClassList("number-field");
            Add(_numberField);
            Label errorLabel = ElementFactory.Create<Label>("input-error-label", "danger");
            Add(errorLabel);

            _updateLabel = new Label { text = LocalizeText.Get("Deselect to Submit"), visible = false };
            _updateLabel.AddToClassList("input-update-label");
            Add(_updateLabel);

            // DistinctUntilChanged compares NumberState values, so an emission equal to the
            // previous one leaves the field and labels untouched.
            _subscription = numberState.DistinctUntilChanged().Subscribe(state =>
                                                                         {
                                                                             switch (state.Status)
                                                                             {
                                                                                 // On error the field keeps whatever the user typed
                                                                                 // and only the message changes, so the rejected
                                                                                 // entry stays visible next to its reason.
                                                                                 case NumberStatusError errorMessage:
                                                                                     errorLabel.text = LocalizeText.Get(
                                                                                         errorMessage.Message);
                                                                                     errorLabel.visible = true;
                                                                                     break;
                                                                                 case NumberStatusSuccess:
                                                                                     // Writing without notify keeps a confirmed value
                                                                                     // from being sent back through numberChanged as if
                                                                                     // the user had entered it.
                                                                                     _numberField.SetValueWithoutNotify(state.Number);
                                                                                     errorLabel.visible = false;
                                                                                     break;
                                                                                 default:
                                                                                     Debug.LogError($"Unhandled status {state}");
                                                                                     break;
                                                                             }
                                                                         });

            _numberField.RegisterValueChangedCallback(OnNumberChanged);
            _numberField.RegisterCallback<FocusEvent>(OnFocusIn);
            _numberField.RegisterCallback<BlurEvent>(OnFocusOut);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnNumberChanged(ChangeEvent<int> evt)
        {
            // No range check happens here; the value goes to the callback exactly as IntegerField
            // parsed it.
            _numberChanged?.Invoke(evt.newValue);
        }

        private void OnFocusIn(FocusEvent evt)
        {
            SetSubmissionDisplay(true);
        }

        private void OnFocusOut(BlurEvent evt)
        {
            SetSubmissionDisplay(false);
        }

        /// <summary>
        /// Focus shows the pending hint and blur hides it, which matches isDelayed, where losing
        /// focus is one way a value gets committed.
        /// </summary>
        private void SetSubmissionDisplay(bool value)
        {
            EnableInClassList("unsubmitted", value);
            _updateLabel.visible = value;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            _numberField.UnregisterCallback<BlurEvent>(OnFocusOut);
            _numberField.UnregisterCallback<FocusEvent>(OnFocusIn);
            _numberField.UnregisterValueChangedCallback(OnNumberChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
