/*
 * Shows a consent window that asks the user whether anonymized usage data may be collected, with
 * two option buttons that exclude each other and a Continue button that stays disabled until an
 * option is picked. Picking an option stores it in _acknowledgementState and untoggles the other
 * button. Continue then publishes the choice to AnalyticsManager.AnalyticsOptIn, records in
 * PlayerPrefs that the prompt was answered, and raises the static OnAcknowledged callback with
 * MenuState.ANALYTICS.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class AnalyticsConsent : WindowPanel
    {
        public static Action<MenuState> OnAcknowledged;

        /// <summary>
        /// Stays NONE until an option is clicked, and Continue cannot be pressed before then
        /// because it starts disabled.
        /// </summary>
        private AcknowledgementState _acknowledgementState = AcknowledgementState.NONE;
        private readonly Label _analyticsText;

        private readonly UiButton _acknowledgementButton;
        private readonly UiButton _optInButton;
        private readonly UiButton _optOutButton;

        public AnalyticsConsent(bool darkenBackground = false) : base(darkenBackground, true)
        {
            _title.text = LocalizeText.Get("Help Us Improve Your Experience");
            _icon.AddToClassList("icon-info");

            _analyticsText = ElementFactory.Create<Label>("ui-body-text");
            _analyticsText.enableRichText = true;
            var mainText = LocalizeText.Get("We're committed to making CytaZo XR Train software better for you. With your permission, we'd like to collect <b>anonymized data</b> about how you use the app. This helps us understand performance, identify bugs, and improve features - all without identifying you personally.");
            var optInText = LocalizeText.Get("Would you like to allow us to collect anonymized usage data?");
            _analyticsText.text = mainText + "\n\n" + optInText;
            _bodyContent.Add(_analyticsText);

            var optionsContainer = ElementFactory.Create("ui-body-items");
            // The two buttons do not untoggle each other; OnOptionClicked clears the other one by
            // hand.
            _optInButton = new UiButton(LocalizeText.Get("Yes, I agree"), () => OnOptionClicked(AcknowledgementState.OPT_IN), "icon-tick", UiButton.ToggleMode.ONE_WAY);
            _optInButton.AddToClassList("horizontal-spacing");
            _optOutButton = new UiButton(LocalizeText.Get("No, thanks"), () => OnOptionClicked(AcknowledgementState.OPT_OUT), "icon-cross", UiButton.ToggleMode.ONE_WAY);
            _optOutButton.AddToClassList("horizontal-spacing");
            optionsContainer.Add(_optInButton);
            optionsContainer.Add(_optOutButton);
            _bodyContent.Add(optionsContainer);

            _acknowledgementButton = new UiButton(text: LocalizeText.Get("Continue"), onClick: OnAcknowledgeClicked, iconClass: "icon-tick");
            // Kept disabled so Continue cannot send a NONE state, which would be published as
            // false because only OPT_IN maps to true.
            _acknowledgementButton.SetEnabled(false);
            _footerContent.Add(_acknowledgementButton);
        }

        private void OnOptionClicked(AcknowledgementState state)
        {
            // Any state other than OPT_IN takes the else branch and clears the opt-in button; only
            // OPT_IN and OPT_OUT are passed in by the two buttons.
            _acknowledgementState = state;

            // De-select the other option
            if (state == AcknowledgementState.OPT_IN)
            {
                _optOutButton.SetToggle(false);
            }
            else
            {
                _optInButton.SetToggle(false);
            }

            // Highlight the button and prompt for confirmation
            _acknowledgementButton.SetEnabled(true);
        }

        private void OnAcknowledgeClicked()
        {
            // Only OPT_IN publishes true; any other state publishes false.
            AnalyticsManager.AnalyticsOptIn.OnNext(_acknowledgementState == AcknowledgementState.OPT_IN);

            // The flag is set to 1 whichever answer was given, and Save writes it out at once
            // rather than waiting for a later save.
            PlayerPrefs.SetInt(PlayerPrefKeys.AcknowledgedAnalytics, 1);
            PlayerPrefs.Save();

            // Null-conditional, so nothing happens if no listener is registered.
            OnAcknowledged?.Invoke(MenuState.ANALYTICS);
        }

        enum AcknowledgementState
        {
            NONE,
            OPT_IN,
            OPT_OUT
        }

        /// <summary>
        /// Declared with new rather than override, so a call through a WindowPanel reference runs
        /// the base implementation directly; this body only forwards to it.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }
    }
}
