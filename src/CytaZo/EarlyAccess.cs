/*
 * Builds an early-access notice window with a title, a rich-text body, a logo and a QR image.
 * Clicking the body text opens an invite link in the system browser. The Accept button raises the
 * static OnContinue with MenuState.EARLY_ACCESS and leaves it to listeners to move the menu on.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    public class EarlyAccess : WindowPanel
    {
        /// <summary>
        /// This is a static field, not an event, so it is shared by every instance and any code
        /// that assigns it replaces earlier handlers.
        /// </summary>
        public static Action<MenuState> OnContinue;
        private readonly Label _earlyAccessText;
        public EarlyAccess(bool darkenBackground = false) : base(darkenBackground, true, false)
        {
            // Set title and description
            _title.text = LocalizeText.Get("Early Access");
            _icon.AddToClassList("icon-info");

            _earlyAccessText = ElementFactory.Create<Label>("ui-body-text");
            _earlyAccessText.enableRichText = true;
            _earlyAccessText.text = "This product is in Early Access. It is still in active development and may contain bugs, incomplete features, and other issues. While we strive to provide a stable experience, please be aware that the current version may not fully reflect the final product quality. Your feedback is invaluable to us as we continue to improve and expand the software. \n\n Please join <color=#2685cc><u>our Discord</u></color> and let us know your feedback. You can also join our Discord via the QR Code below:";
            // The callback is on the whole label, so a click anywhere in the text opens the link,
            // not just on the underlined words.
            _earlyAccessText.RegisterCallback<ClickEvent>(OpenDiscordInvite);
            _bodyContent.Add(_earlyAccessText);

            VisualElement imageContainer = ElementFactory.Create("ui-body-items", "discord-image-container");
            VisualElement discordLogo = ElementFactory.Create("discord-logo");
            VisualElement discordQr = ElementFactory.Create("discord-qr");
            imageContainer.Add(discordLogo);
            imageContainer.Add(discordQr);
            
            _bodyContent.Add(imageContainer);

            // Add continue button
            UiButton continueButton =
                new(LocalizeText.Get("Accept"), OnAcknowledgeClicked, "icon-tick");
            _footerContent.Add(continueButton);
        }

        private void OpenDiscordInvite(ClickEvent evt)
        {
            Application.OpenURL("https://discord.com/invite/EXAMPLE");
        }

        private void OnAcknowledgeClicked()
        {
            OnContinue?.Invoke(MenuState.EARLY_ACCESS);
        }

        /// <summary>
        /// Because this hides the base method with new, a call through a WindowPanel reference runs
        /// only base.Dispose and leaves the click callback registered.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            _earlyAccessText.UnregisterCallback<ClickEvent>(OpenDiscordInvite);
        }
    }
}
