/*
 * Lays out the left and right profile panels side by side or, when the container is too narrow,
 * shows only one of them with a button to swap hands. Each panel gets a glove stream that starts
 * with that hand's default glove and then follows the last active glove of that hand. A behaviour
 * subject holds the current hand, left at start, and swapping pushes the opposite hand. Both that
 * subject's subscription and each geometry change decide which panels are visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// Contains two child ProfilePanels; shows both when there is room, otherwise one at a time depending on the current Handedness
    /// </summary>
    public class ProfileContainer : VisualElement, IDisposable
    {
        private readonly Dictionary<Handedness, ProfilePanel> _handednessToPanels = new();
        private readonly VisualElement _swapButtonContainer;
        /// <summary>
        /// Holds the hand shown in the narrow layout; its Value is read again on every geometry
        /// change.
        /// </summary>
        private readonly BehaviorSubject<Handedness> _currentHandedness = new(Handedness.LEFT);

        private readonly IDisposable _currentHandSubscription;

        /// <summary>
        /// Extra width, beyond two panel minimum widths, that the container needs before both
        /// panels are shown.
        /// </summary>
        private readonly float _horizontalCollapseOffset = 90;

        public ProfileContainer(ICalibrationState calibrationState)
        {
            AddToClassList("flex-grow");

            _swapButtonContainer = ElementFactory.Create("swap-button-container");
            _swapButtonContainer.Add(
                new UiButton(
                    LocalizeText.Get("Swap Hand"),
                    onClick: () => SwapHand(),
                    "icon-hand-idle",
                    UiButton.ToggleMode.NO_TOGGLE
                )
            );
            Add(_swapButtonContainer);

            _handednessToPanels.Add(
                Handedness.LEFT,
                new ProfilePanel(
                    Handedness.LEFT,
                    GetActiveGloveObservable(Handedness.LEFT),
                    calibrationState
                )
            );
            _handednessToPanels.Add(
                Handedness.RIGHT,
                new ProfilePanel(
                    Handedness.RIGHT,
                    GetActiveGloveObservable(Handedness.RIGHT),
                    calibrationState
                )
            );

            var profilesContainer = ElementFactory.Create("flex-grow", "direction-row");
            profilesContainer.Add(_handednessToPanels[Handedness.LEFT]);
            profilesContainer.Add(_handednessToPanels[Handedness.RIGHT]);
            Add(profilesContainer);

            // Subscribing replays the current value, so the right panel stays hidden until a
            // geometry change finds room for both.
            _currentHandSubscription = _currentHandedness.Subscribe(ShowCurrentHand);

            RegisterCallback<GeometryChangedEvent>(OnGeometryChange);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private Observable<ProfileGlove> GetActiveGloveObservable(Handedness h)
        {
            // Takes the last glove of hand h from each ActiveGloves emission and skips emissions
            // that have none. The hand's default glove is emitted first, so the panel has a glove
            // before any emission arrives.
            return GloveManager
                .ActiveGloves.Select(profiles => profiles.LastOrDefault(x => x.ProfileId.Handedness == h))
                .Where(profile => profile != default(ProfileGlove))
                .Prepend(
                    (h == Handedness.LEFT) ? ProfileGlove.LeftDefault : ProfileGlove.RightDefault
                );
        }

        private void ShowCurrentHand(Handedness h)
        {
            var nonCurrentHand = h.GetOppositeHand();
            _handednessToPanels[h].SetDisplay(true);
            _handednessToPanels[nonCurrentHand].SetDisplay(false);
        }

        private void SwapHand()
        {
            var newHand = _currentHandedness.Value.GetOppositeHand();

            _currentHandedness.OnNext(newHand);
        }

        private void OnGeometryChange(GeometryChangedEvent evt)
        {
            // Doubles the current panel's resolved min-width. For example, a min-width of 300
            // gives 600, so widths below 690 collapse to one panel plus the swap button, and
            // widths of 690 or more show both.
            var minimumPanelWidth =
                _handednessToPanels[_currentHandedness.Value].resolvedStyle.minWidth.value * 2;

            if (evt.newRect.width < minimumPanelWidth + _horizontalCollapseOffset)
            {
                _swapButtonContainer.SetDisplay(true);
                // Re-applies the current hand because the wide branch may have left both panels
                // shown.
                ShowCurrentHand(_currentHandedness.Value);
            }
            else
            {
                _swapButtonContainer.SetDisplay(false);
                _handednessToPanels[Handedness.LEFT].SetDisplay(true);
                _handednessToPanels[Handedness.RIGHT].SetDisplay(true);
            }
        }

        protected void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _currentHandSubscription?.Dispose();

            UnregisterCallback<GeometryChangedEvent>(OnGeometryChange);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            GC.SuppressFinalize(this);
        }
    }
}
