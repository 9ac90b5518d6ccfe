using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace CytaZo.Tests
{
    public class ScreenTests
    {
        private static readonly string Internal = ProductNames.STEAM_VR + " internal";

        private static ScreenHeader Header => App.One<ScreenHeader>();

        private static bool FirstRunWindowUp =>
            App.All<EulaWindow>().Count + App.All<EarlyAccess>().Count + App.All<AnalyticsConsent>().Count > 0;

        // First start runs EULA, Early Access, analytics consent, then the main screen;
        // a restart goes straight to the main screen and keeps the choice.
        [Fact]
        public void FirstStartRunsTheFlowOnce()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(ScreenTests), nameof(FirstStartBody), data);
            Isolated.Run(typeof(ScreenTests), nameof(SecondStartBody), data);
        }

        public static void FirstStartBody(string data)
        {
            using var app = App.Start(data);
            Assert.False(App.IsShown(Screens.Button("Reconnect", Header)));
            App.Click(Screens.Button("Accept", App.One<EulaWindow>()));
            Assert.Equal(1, PlayerPrefs.GetInt(PlayerPrefKeys.AcknowledgedEULA));
            Assert.Empty(App.All<EulaWindow>());

            // The SteamVR build flags early access.
            App.Click(Screens.Button("Accept", App.One<EarlyAccess>()));
            var consent = App.One<AnalyticsConsent>();
            var next = Screens.Button("Continue", consent);
            Assert.False(next.enabledSelf);
            App.Click(Screens.Button("Yes, I agree", consent));
            Assert.True(next.enabledSelf);
            App.Click(next);

            Assert.True(AnalyticsManager.AnalyticsOptIn.Value);
            Assert.Equal(1, PlayerPrefs.GetInt(PlayerPrefKeys.AcknowledgedAnalytics));
            Assert.False(FirstRunWindowUp);
            App.One<ProfileContainer>();
            Assert.False(App.IsShown(Screens.Settings));
            Assert.True(App.IsShown(Screens.Button("Reconnect", Header)));
        }

        public static void SecondStartBody(string data)
        {
            using var app = App.Start(data);
            Assert.False(FirstRunWindowUp);
            App.One<ProfileContainer>();
            Assert.True(AnalyticsManager.AnalyticsOptIn.Value);
        }

        // Without the early-access flag the EULA leads to the consent; quitting before answering
        // resumes there. The answers act as a pair and Continue publishes the last one.
        [Fact]
        public void ConsentFollowsEulaAndIsAskedUntilAnswered()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(ScreenTests), nameof(AcceptEulaOnlyBody), data);
            Isolated.Run(typeof(ScreenTests), nameof(AnswerConsentBody), data);
        }

        public static void AcceptEulaOnlyBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_TRAIN);
            App.Click(Screens.Button("Accept", App.One<EulaWindow>()));
            Assert.Empty(App.All<EarlyAccess>());
            App.One<AnalyticsConsent>();
        }

        public static void AnswerConsentBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_TRAIN);
            Assert.Empty(App.All<EulaWindow>());
            var consent = App.One<AnalyticsConsent>();
            var yes = Screens.Button("Yes, I agree", consent);
            App.Click(yes);
            Assert.True(yes.ClassListContains("toggled"));
            App.Click(Screens.Button("No, thanks", consent));
            Assert.False(yes.ClassListContains("toggled"));
            App.Click(Screens.Button("Continue", consent));
            Assert.False(AnalyticsManager.AnalyticsOptIn.Value);
            App.One<ProfileContainer>();
        }

        // The header's buttons. Save and Load through the file browser are driven, with
        // the model, by ModelTests.SavedModelLoadsIntoAFreshStart.
        [Fact] public void HeaderButtonsAct() => Isolated.Run(typeof(ScreenTests), nameof(HeaderButtonsActBody), App.NewDataFolder());

        public static void HeaderButtonsActBody(string data)
        {
            using var app = App.Start(data);
            Screens.AcceptFirstRun(app);
            var resets = 0;
            ScreenHeader.ResetConnections += () => resets++;
            App.Click(Screens.Button("Reconnect", Header));
            Assert.Equal(1, resets);

            App.Click(Screens.Button("Settings", Header));
            Assert.True(App.IsShown(Screens.Settings));
            App.Click(Screens.Button("Close", Screens.Settings));
            Assert.False(App.IsShown(Screens.Settings));
        }

        // The settings show the current mode's tracker settings, the OpenXR calibration's
        // progress and the analytics choice. The other controls are driven, with their effects, by
        // GloveTests (paired glove, save training data), ModelTests (joystick path, reset sections)
        // and OutputTests (connection mode, tracker make, OpenXR location and source, flags).
        [Fact] public void SettingsControlsChangeWhatTheyName() => Isolated.Run(typeof(ScreenTests), nameof(SettingsControlsBody), App.NewDataFolder());

        public static void SettingsControlsBody(string data)
        {
            using var app = App.Start(data);
            Screens.AcceptFirstRun(app);
            var settings = Screens.Settings;
            App.Click(Screens.Button("Settings", Header));
            var mode = App.All<DropdownField>(settings, d => d.choices.Contains(nameof(ConnectionMode.OPENXR))).Single();
            var tracker = App.All<TrackerDropdown>(settings)[0];
            var options = App.All<OpenXrTrackerOptions>(settings)[0];
            Assert.Equal(nameof(ConnectionMode.STEAMVR), mode.value);
            Assert.True(App.IsShown(tracker) && !App.IsShown(options));
            mode.value = nameof(ConnectionMode.OPENXR);
            Assert.True(!App.IsShown(tracker) && App.IsShown(options));

            App.Click(Screens.Button("Calibrate Offsets", options));
            app.Frames(30);
            var progress = App.One<ProgressBar>(options);
            Assert.True(App.IsShown(progress));
            Assert.InRange(progress.value, 1f, 99f);
            App.Click(Screens.Button("Cancel", options));
            app.Frames(2);
            Assert.False(App.IsShown(progress));

            Screens.Toggle("Share Anonymous Usage Data", settings).value = true;
            Assert.True(AnalyticsManager.AnalyticsOptIn.Value);
            Assert.Equal(1, PlayerPrefs.GetInt(PlayerPrefKeys.AnalyticsOptIn));
        }

        // Flags only in internal builds; the glove dropdowns only outside studio glove mode.
        [Fact]
        public void SettingsFollowBuildAndGloveMode()
        {
            Isolated.Run(typeof(ScreenTests), nameof(PublicBuildBody), App.NewDataFolder());
            Isolated.Run(typeof(ScreenTests), nameof(StudioModeBody), App.NewDataFolder());
        }

        public static void PublicBuildBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            Assert.Empty(App.All<SettingsToggle>(Screens.Settings, t => App.All<Label>(t).Any(l => l.text == "Pinch")));
        }

        public static void StudioModeBody(string data)
        {
            using var app = App.Start(data, Internal);
            Screens.AcceptFirstRun(app);
            var gloves = App.All<BluetoothDeviceDropdown>(Screens.Settings)[0].parent;
            Assert.Equal(DisplayStyle.None, gloves.style.display.value);
            Screens.Toggle("Studio Glove Mode", Screens.Settings).value = false;
            Assert.Equal(DisplayStyle.Flex, gloves.style.display.value);
        }

        private static (ConnectionDisplay handTracking, ConnectionDisplay ble, ConnectionDisplay steamVr) Statuses(ProfilePanel panel)
        {
            var displays = App.All<ConnectionDisplay>(panel);
            return (displays[0], displays[1], displays[2]);
        }

        private static VisualElement Icon(VisualElement display) => display.ElementAt(0);

        // A panel goes from the connect prompt to calibrate to bind with its glove; the
        // controller selects poses; Swap Hand shows the other panel; the icons follow the links.
        [Fact]
        public void ProfilePanelFollowsItsGlove() => Isolated.Run(typeof(ScreenTests), nameof(ProfilePanelBody), App.NewDataFolder());

        public static void ProfilePanelBody(string data)
        {
            CalibrationManager.CountFramesRequiredForNormalisation = 60;
            using var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            var left = App.All<ProfilePanel>()[0];
            var right = App.All<ProfilePanel>()[1];
            App.Text("Please Connect a Left Glove", left);
            var (handTracking, ble, steamVr) = Statuses(left);
            Assert.False(App.IsShown(handTracking));
            // A link's status text shows while it is down.
            Assert.True(Icon(ble).ClassListContains("danger") && App.IsShown(App.One<Label>(ble)));
            var steamVrMessage = App.One<Label>(steamVr).text;

            var glove = FakeGlove.Connect(app);
            var calibration = App.One<CalibrationContent>(left, c => c.Glove == glove.Glove);
            Assert.True(App.IsShown(calibration));
            Assert.True(Icon(ble).ClassListContains("enabled") && !App.IsShown(App.One<Label>(ble)));
            // The paired glove's battery; a quarter or less is low.
            app.Until(() => glove.Device.Notify(RealityDevice.BATTERY_SERVICE_UUID, RealityDevice.BATTERY_LEVEL_CHARACTERISTIC_UUID, new byte[] { 20 }), what: "battery subscribed");
            var battery = App.One<BatteryDisplay>(left);
            app.Until(() => App.One<Label>(battery).text == "20%", what: "battery shown");
            Assert.True(App.IsShown(battery) && Icon(battery).ClassListContains("danger"));

            glove.Calibrate();
            app.Frames(2);
            Assert.False(App.IsShown(calibration));
            Assert.True(App.IsShown(App.One<SelectedPoseList>(left)));
            var controller = App.One<ControllerOutputPanel>(left);
            Assert.True(App.IsShown(controller));
            Assert.True(App.IsShown(Screens.Button("Recalibrate", left)));
            // No animation is captured yet, so the articulation window opens.
            var window = App.All<ArticulationProfileWindow>(left).Last();
            Assert.True(App.IsShown(window));
            App.Click(Screens.Button("Close", window));
            Assert.False(App.IsShown(window));
            app.Until(() => App.One<Label>(steamVr).text != steamVrMessage, what: "SteamVR link tried");

            // The controller shows the live frames (nothing bound: IDLE) and the uncaptured poses.
            var grip = glove.Output(ControllerButton.GRIP);
            var idle = glove.Output(ControllerButton.IDLE);
            app.Until(() => idle.ClassListContains("pressed"), what: "IDLE shown pressed");
            Assert.True(!grip.ClassListContains("pressed") && grip.ClassListContains("uncaptured-button"));

            // Clicking controller buttons chooses them: GRIP selects its pose and leaves the buttons
            // that combine with it selectable; TRIGGER then selects their combination.
            var trigger = glove.Output(ControllerButton.TRIGGER);
            var gripPose = glove.Pose(ControllerButton.GRIP);
            var pairPose = glove.Pose(ControllerButton.GRIP_AND_TRIGGER);
            App.Press(grip);
            Assert.True(App.IsShown(gripPose) && grip.ClassListContains("selected-button"));
            Assert.True(trigger.ClassListContains("selectable-button") && idle.ClassListContains("unselected-button"));
            App.Press(trigger);
            Assert.True(App.IsShown(pairPose) && !App.IsShown(gripPose) && trigger.ClassListContains("selected-button"));
            App.Click(Screens.Button("Bind Pose", pairPose));
            app.Until(() => App.All<Label>(pairPose).Any(l => l.text == "Tune"), what: "pair bound");
            // A chosen button clicked again is taken out; one that no combination with the chosen
            // ones offers starts a new choice; taking out the last one selects no pose.
            App.Press(trigger);
            Assert.True(App.IsShown(gripPose) && trigger.ClassListContains("selectable-button"));
            App.Press(grip);
            App.Press(glove.Output(ControllerButton.MENU));
            Assert.True(grip.ClassListContains("selectable-button") && glove.Output(ControllerButton.BUTTON_1).ClassListContains("unselected-button"));
            App.Press(glove.Output(ControllerButton.BUTTON_1));
            Assert.True(App.IsShown(glove.Pose(ControllerButton.BUTTON_1)) && !glove.Output(ControllerButton.MENU).ClassListContains("selected-button"));
            App.Press(idle);
            Assert.True(App.IsShown(glove.Pose(ControllerButton.IDLE)) && grip.ClassListContains("unselected-button"));
            App.Press(idle);
            App.Text("Click a Button Below to Create a Binding", left);
            Assert.True(App.All<ButtonOutput>(controller).All(b => b.ClassListContains("selectable-button")));

            // The arrow keys move from a control inside a pose panel to the panel before it.
            App.Press(grip);
            App.Press(trigger);
            var trash = App.All<UiButton>(pairPose).Last();
            trash.Focus();
            Assert.Equal(trash, trash.focusController.focusedElement);
            using (var up = NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Up))
            {
                up.target = trash;
                trash.SendEvent(up);
            }
            Assert.NotEqual(trash, trash.focusController.focusedElement);
            App.Press(trigger);

            // Clicking a bound combination pose in the list (a click focuses it first) selects it
            // and chooses its buttons; clicking it again deselects it.
            var pair = App.One<Pose>(controller, p => p.ButtonData.Button == ControllerButton.GRIP_AND_TRIGGER);
            App.Click(pair);
            Assert.True(App.IsShown(pairPose) && grip.ClassListContains("selected-button") && trigger.ClassListContains("selected-button"));
            App.Click(pair);
            Assert.False(App.IsShown(pairPose));
            // So does moving the focus onto a pose, as the keyboard does.
            App.Press(grip);
            pair.Focus();
            Assert.True(App.IsShown(pairPose) && !App.IsShown(gripPose));

            App.Click(Screens.Button("Recalibrate", left));
            Assert.True(App.IsShown(calibration));

            App.Click(Screens.Button("Swap Hand"));
            Assert.True(App.IsShown(right) && !App.IsShown(left));
            App.Text("Please Connect a Right Glove", right);
        }

        // In studio glove mode the gloves come from the hand-tracking server: its connection is
        // shown instead of the Bluetooth one, and a glove's data brings it to calibrate.
        [Fact]
        public void StudioModePanelFollowsHandTracking() => Isolated.Run(typeof(ScreenTests), nameof(StudioModePanelBody), App.NewDataFolder());

        public static void StudioModePanelBody(string data)
        {
            using var app = App.Start(data);
            Screens.AcceptFirstRun(app);
            var left = App.All<ProfilePanel>()[0];
            var (handTracking, ble, _) = Statuses(left);
            App.Text("No Left Glove Detected", left);
            Assert.True(App.IsShown(handTracking));
            Assert.False(App.IsShown(ble));

            var glove = ProfileGlove.Build(1, Handedness.LEFT, "Studio Glove", GloveRevision.REALITY);
            var caps = new float[GloveInformation.RevisionSensorCount[GloveRevision.REALITY]];
            var orientation = new GloveOrientation(Quaternion.identity, Vector3.zero, Vector3.zero);
            app.Until(() =>
            {
                OpenSDKReceiver.Publish(new GloveSensorData(glove, 0, 0, caps, orientation));
                return App.All<CalibrationContent>(left, c => c.Glove == glove && App.IsShown(c)).Count == 1;
            }, what: "studio glove calibrating");
            OpenSDKReceiver.Publish(new GloveSensorData(glove, 1, 0, caps, orientation));
            Assert.True(Icon(handTracking).ClassListContains("enabled"));
            // Once the server's data stops, the glove counts as gone again.
            app.Until(() => !Icon(handTracking).ClassListContains("enabled"), HandEngineConnectionState.DataTimeoutFrames + 5, "hand tracking lost");
        }
    }
}
