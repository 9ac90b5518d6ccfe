using System.Linq;
using Google.Protobuf;
using R3;
using UnityEngine.UIElements;
using Xunit;

namespace CytaZo.Tests
{
    /// <summary>
    /// A Reality glove on the BleApi stand-in, driven as a user drives it: paired in its hand's
    /// dropdown in the settings (shown outside studio glove mode, as in "XR Game"), calibrated with
    /// its panel's Calibrate button, then holding given capacitances (the glove repeats its last
    /// report, GloveManager emits it at 60 Hz).
    /// </summary>
    public sealed class FakeGlove
    {
        public static int SensorCount => GloveInformation.RevisionSensorCount[GloveRevision.REALITY];

        private readonly App _app;

        public BleApi.SimulatedGlove Device { get; }

        public ProfileGlove Glove { get; }

        private FakeGlove(App app, BleApi.SimulatedGlove device, ProfileGlove glove)
        {
            _app = app;
            Device = device;
            Glove = glove;
        }

        /// <summary>
        /// A start past the first-run windows with a left glove connected and calibrated; captures
        /// and calibration take fewer frames than in a run. The edition is "XR Game" unless given.
        /// </summary>
        public static App StartCalibrated(string data, out FakeGlove glove, string productName = null)
        {
            CalibrationManager.CountFramesRequiredForNormalisation = 60;
            MLModelManager.PoseCaptureFrames = 30;
            MLModelManager.AnimationCaptureFrames = 30;
            var app = App.Start(data, productName ?? ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            glove = Connect(app);
            glove.Calibrate();
            return app;
        }

        private static string Name(Handedness hand) => hand == Handedness.LEFT ? "Reality Glove (L)" : "Reality Glove (R)";

        /// <summary>
        /// Adds the glove and picks it in its hand's dropdown in the opened settings; waits until it
        /// is connected.
        /// </summary>
        public static FakeGlove Connect(App app, Handedness hand = Handedness.LEFT, ulong id = 26)
        {
            var device = BleApi.Simulator.AddGlove(Name(hand), -60, id);
            var choice = $"{Name(hand)}-0x{id:X}";
            app.Until(() => Dropdown(hand).choices.Contains(choice), what: "glove listed");
            App.Click(Screens.Button("Settings", App.One<ScreenHeader>()));
            Assert.True(App.IsShown(Dropdown(hand)));
            Dropdown(hand).value = choice;
            App.Click(Screens.Button("Close", Screens.Settings));
            return Reconnect(app, hand, id, device);
        }

        /// <summary>
        /// The settings' Bluetooth glove dropdown of the hand.
        /// </summary>
        public static DropdownField Dropdown(Handedness hand) =>
            App.One<DropdownField>(App.All<BluetoothDeviceDropdown>(where: d => App.All<Label>(d).Any(l => l.text == $"{hand} BLE Glove")).Single());

        /// <summary>
        /// After a restart a paired glove reconnects once it advertises.
        /// </summary>
        public static FakeGlove Reconnect(App app, Handedness hand = Handedness.LEFT, ulong id = 26, BleApi.SimulatedGlove device = null)
        {
            device ??= BleApi.Simulator.AddGlove(Name(hand), -60, id);
            var glove = new FakeGlove(app, device, ProfileGlove.Build(0, hand, Name(hand), GloveRevision.REALITY));
            app.Until(() => device.IsConnected && glove.Send(Caps(0)) && GloveManager.ActiveGloves.Value.Contains(glove.Glove), what: "glove streaming");
            return glove;
        }

        public static float[] Caps(float value) => Enumerable.Repeat(value, SensorCount).ToArray();

        /// <summary>
        /// Capacitances with the given sensors at one value and the rest at another.
        /// </summary>
        public static float[] Caps(float rest, float value, params int[] sensors) =>
            Enumerable.Range(0, SensorCount).Select(i => sensors.Contains(i) ? value : rest).ToArray();

        public bool Send(float[] caps)
        {
            var packet = new AnimationPacket
            {
                OrientationReport = new OrientationReport { W = 1 },
                AccelerometerReport = new AccelerometerReport(),
                GyroscopeReport = new GyroscopeReport()
            };
            packet.CapacitanceReport.Add(caps);
            return Device.Notify(RealityDevice.CYTAZO_SERVICE_UUID, RealityDevice.ANIMATION_CHARACTERISTIC_UUID, packet.ToByteArray());
        }

        /// <summary>
        /// Holds the capacitances for some frames.
        /// </summary>
        public void Hold(float[] caps, int frames = 3)
        {
            Send(caps);
            _app.Frames(frames);
        }

        /// <summary>
        /// The glove's button on its controller panel.
        /// </summary>
        public ButtonOutput Output(ControllerButton button) =>
            App.One<ButtonOutput>(where: b => b.viewDataKey == $"ButtonOutput-{button}-{Glove}");

        /// <summary>
        /// On the controller panel, takes out the chosen buttons and chooses the button's singles,
        /// then clicks Bind Pose on the pose panel that shows.
        /// </summary>
        public void BindPose(ControllerButton button)
        {
            foreach (var chosen in App.All<ButtonOutput>(where: b => b.viewDataKey.EndsWith($"-{Glove}") && b.ClassListContains("selected-button")))
                App.Press(chosen);
            foreach (var single in ControllerButtonUtils.Singles(button))
                App.Press(Output(single));
            Assert.True(App.IsShown(Pose(button)));
            App.Click(Screens.Button("Bind Pose", Pose(button)));
        }

        /// <summary>
        /// The panel of the glove's binding of this button in its pose list.
        /// </summary>
        public SelectedPose Pose(ControllerButton button) =>
            App.One<SelectedPose>(where: p => p.viewDataKey == SelectedPoseList.GetViewDataKey(button, Glove));

        /// <summary>
        /// The glove's last DataFrame after holding the capacitances.
        /// </summary>
        public DataFrame Frame(float[] caps, int frames = 3)
        {
            DataFrame last = null;
            using var subscription = MLModelManager.GloveDataFrames.GetGloveStream(Glove).Subscribe(df => last = df);
            Hold(caps, frames);
            return last;
        }

        /// <summary>
        /// Clicks Calibrate in the glove's panel and sweeps every sensor between 0 and 1000 until it
        /// is calibrated, so its normalised values equal the raw ones.
        /// </summary>
        public void Calibrate()
        {
            var frame = 0;
            void Sweep() => Send(Caps(frame++ % 2 * 1000));
            _app.Until(() => { Sweep(); return App.All<CalibrationContent>(where: c => c.Glove == Glove).Count == 1; }, what: "glove in its panel");
            App.Click(App.One<Button>(App.One<CalibrationContent>(where: c => c.Glove == Glove)));
            var calibrations = App.Find<CalibrationManager>().CalibrateState;
            _app.Until(() => { Sweep(); return calibrations.GetCalibrationState(Glove).Status == CalibrationStatus.Calibrated; }, what: "calibrated");
        }
    }
}
