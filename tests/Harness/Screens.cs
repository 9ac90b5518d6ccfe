using System.Linq;
using UnityEngine.UIElements;

namespace CytaZo.Tests
{
    /// <summary>
    /// The screens as a user sees them: buttons and settings toggles by their label, and the
    /// first-run windows accepted by clicking, as a user does.
    /// </summary>
    public static class Screens
    {
        /// <summary>
        /// Clicks through the first-run windows (EULA Accept, Early Access Accept where the build
        /// shows it, No to analytics and Continue) and waits for the main screen.
        /// </summary>
        public static void AcceptFirstRun(App app)
        {
            app.Until(() => App.All<EulaWindow>().Count == 1, what: "EULA window");
            App.Click(Button("Accept", App.One<EulaWindow>()));
            app.Frames(1);
            if (App.All<EarlyAccess>().Count == 1)
            {
                App.Click(Button("Accept", App.One<EarlyAccess>()));
                app.Frames(1);
            }
            var consent = App.One<AnalyticsConsent>();
            App.Click(Button("No, thanks", consent));
            App.Click(Button("Continue", consent));
            app.Until(() => App.All<ProfileContainer>().Count == 1, what: "main screen");
        }

        /// <summary>
        /// The button with this label, shown or not (the header hides its labels when narrow).
        /// </summary>
        public static UiButton Button(string label, VisualElement under = null) =>
            App.All<UiButton>(under, b => App.All<Label>(b).Any(l => l.text == label)).First();

        /// <summary>
        /// The toggle of the settings option with this label.
        /// </summary>
        public static Toggle Toggle(string label, VisualElement under = null) =>
            App.One<Toggle>(App.All<SettingsToggle>(under, t => App.All<Label>(t).Any(l => l.text == label)).Single());

        public static SettingsPanel Settings => App.One<SettingsPanel>();
    }
}
