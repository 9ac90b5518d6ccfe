/*
 * A hold-to-confirm delete button. Pressing it starts a per-frame subscription that fills a radial
 * ring from the elapsed real time. After one second held, the button highlights and calls the
 * supplied action once. Releasing or leaving the button disposes the subscription and clears the
 * ring, and detaching from the panel unhooks everything.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class DeletePoseButton : VisualElement, IDisposable
    {
        
        /// <summary>
        /// The hold time in seconds needed to fill the ring and trigger the action.
        /// </summary>
        private const float HeldThresholdSeconds = 1f;

        private float _pressedTime;
        private readonly Action _onActivate;
        private bool _hasActivated;
        private bool _isHeld;
        private readonly Observable<Unit> _heldObservable;
        private IDisposable _heldSubscription;
        private readonly RadialProgress _progress;
        private const float MaxProgress = 100f;
        
        public DeletePoseButton(Action onActivate)
        {
            AddToClassList("ss-icon");
            AddToClassList("ss-icon-danger");
            AddToClassList("icon-trash");
            AddToClassList("joystick-delete-button");
            
            RegisterCallback<MouseDownEvent>(OnMouseDown);
            RegisterCallback<MouseUpEvent>(OnMouseUp);
            RegisterCallback<MouseLeaveEvent>(OnMouseLeave);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            _progress = new RadialProgress();
            _progress.AddToClassList("delete-progress");
            Add(_progress);
            // Sending the ring to the back keeps it drawn behind the button's own icon content.
            _progress.SendToBack();
            _onActivate = onActivate;
            // The filter is checked every frame, so after activation the subscription stays alive
            // but stops calling UpdateProgress until a reset clears _hasActivated.
            _heldObservable = Observable.EveryUpdate()
                .Where(_ => _isHeld && !_hasActivated);
        }

        private void UpdateProgress()
        {
            // Holding for 0.5 s gives 0.5 / 1 * 100 = 50, and any hold past 1 s is clamped to 100.
            float holdProgress = Mathf.Clamp((Time.realtimeSinceStartup - _pressedTime) / HeldThresholdSeconds * MaxProgress, 0f, MaxProgress);
            // Update visual progress
            _progress.Progress = holdProgress;
            if (holdProgress >= MaxProgress)
            {
                AddToClassList("ss-icon-highlight");
                _onActivate();
                // Once this is set, the filter blocks further updates, so the action fires once
                // per press.
                _hasActivated = true;
            }
        }

        private void ResetDeleteButton()
        {
            _heldSubscription?.Dispose();
            _isHeld = false;
            _hasActivated = false;
            RemoveFromClassList("ss-icon-highlight");
            _progress.Progress = 0f;
        }
        
        private void OnMouseDown(MouseDownEvent evt)
        {
            _isHeld = true;
            // Real time since startup ignores Time.timeScale, so the hold still completes when the
            // game is paused.
            _pressedTime = Time.realtimeSinceStartup;
            _heldSubscription = _heldObservable.Subscribe(_ => UpdateProgress());
        }

        private void OnMouseLeave(MouseLeaveEvent evt)
        {
            ResetDeleteButton();
        }
        
        private void OnMouseUp(MouseUpEvent evt)
        {
            ResetDeleteButton();
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _heldSubscription?.Dispose();
            UnregisterCallback<MouseDownEvent>(OnMouseDown);
            UnregisterCallback<MouseUpEvent>(OnMouseUp);
            UnregisterCallback<MouseLeaveEvent>(OnMouseLeave);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
