/*
 * Tests the program's glove path end to end: simulated Bluetooth gloves are added to the BleApi
 * simulator, and the assertions check BleManager's glove dictionary, the settings dropdown
 * choices, saved PlayerPrefs and CalibrationManager state. Most Fact methods pass a static Body
 * method, by name, to Isolated.Run with a fresh data folder. Tests of persistence run two bodies
 * on the same folder: the first writes, and the second starts the program again and reads back.
 * Send is the shared way to stream a reading. It packs fixed orientation, accelerometer and
 * gyroscope values with the given capacitances into an AnimationPacket and notifies it on the
 * animation characteristic. app.Until and app.Frames pace each step against the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using R3;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace CytaZo.Tests
{
    /// <summary>
    /// The glove path through the program: simulated gloves on the BleApi stand-in, pairing through
    /// the settings' dropdowns, sensor data into GloveManager and calibration in CalibrationManager.
    /// </summary>
    public class GloveTests
    {
        private const string LeftName = "Reality Glove (L)";
        /// <summary>
        /// 26 is 0x1A in hex, and that is how the id appears in the glove state, the dropdown
        /// entries and the saved pairings; the ids 27 and 30 used below appear as 0x1B and 0x1E.
        /// </summary>
        private const ulong LeftId = 26;
        /// <summary>
        /// The profile that streams and calibration panels are keyed by; it is compared against
        /// CalibrationContent.Glove and passed to GetGloveStream and GetCalibrationState.
        /// </summary>
        private static readonly ProfileGlove LeftGlove = ProfileGlove.Build(0, Handedness.LEFT, LeftName, GloveRevision.REALITY);

        /// <summary>
        /// A property rather than a field, so each use reads the dictionary's current value after
        /// the program has replaced it.
        /// </summary>
        private static Dictionary<ulong, RealityGloveState> Gloves => BleManager.RealityGloves.Value;

        /// <summary>
        /// Gives count consecutive values starting at offset: Caps(100) is 100, 101, …, 119. The
        /// default of 20 is the length the program accepts, because a 19-value packet is dropped
        /// below.
        /// </summary>
        private static float[] Caps(float offset, int count = 20) => Enumerable.Range(0, count).Select(i => i + offset).ToArray();

        /// <summary>
        /// Returns Notify's result so that a caller can retry inside app.Until until the program is
        /// listening on that characteristic.
        /// </summary>
        private static bool Send(BleApi.SimulatedGlove glove, float[] caps)
        {
            var packet = new AnimationPacket
            {
                OrientationReport = new OrientationReport { X = 0.5f, W = 0.5f },
                AccelerometerReport = new AccelerometerReport { Y = -9.8f },
                GyroscopeReport = new GyroscopeReport { Z = 1 }
            };
            packet.CapacitanceReport.Add(caps);
            return glove.Notify(RealityDevice.CYTAZO_SERVICE_UUID, RealityDevice.ANIMATION_CHARACTERISTIC_UUID, packet.ToByteArray());
        }

        /// <summary>
        /// Past the first-run windows, with the left glove paired in its dropdown and streaming.
        /// </summary>
        private static App StartWithLeftGlove(string data, out BleApi.SimulatedGlove glove)
        {
            // XR_GAME is the product under which gloves are listed and paired. AcceptFirstRun must
            // come before FakeGlove.Connect so that the settings dropdowns can be reached.
            var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            glove = FakeGlove.Connect(app).Device;
            return app;
        }

        [Fact] public void ScanListsRealityGlovesByHand() => Isolated.Run(typeof(GloveTests), nameof(ScanListsRealityGlovesByHandBody), App.NewDataFolder());
        public static void ScanListsRealityGlovesByHandBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            // Three devices are advertised. Only the two whose names mark them as Reality gloves
            // are expected in Gloves. The "(L)" suffix gives LEFT, the bare name gives UNKNOWN,
            // and "Headphones" is left out.
            BleApi.Simulator.AddGlove(LeftName, -60, LeftId);
            BleApi.Simulator.AddGlove("Reality Glove", -70, 27);
            BleApi.Simulator.AddGlove("Headphones", -40, 28);

            // Three left choices means the two gloves plus the prompt entry, so the wait covers
            // the dropdown being filled and not just the scan.
            app.Until(() => Gloves.Count == 2 && FakeGlove.Dropdown(Handedness.LEFT).choices.Count == 3, what: "gloves listed");
            var left = Gloves[LeftId];
            Assert.Equal((Handedness.LEFT, "0x1A", -60, false), (left.Handedness, left.Id, left.Rssi, left.IsPaired));
            Assert.Equal(Handedness.UNKNOWN, Gloves[27].Handedness);
            Assert.False(Gloves.ContainsKey(28));
            // The left dropdown is sorted before comparing because only its contents are checked.
            // The right one is compared in order, prompt first, and it lacks the left-handed
            // glove, while the UNKNOWN glove is offered for both hands.
            Assert.Equal(new[] { "Reality Glove (L)-0x1A", "Reality Glove-0x1B", "Select a glove from the list" }, FakeGlove.Dropdown(Handedness.LEFT).choices.OrderBy(x => x));
            Assert.Equal(new[] { "Select a glove from the list", "Reality Glove-0x1B" }, FakeGlove.Dropdown(Handedness.RIGHT).choices);
        }

        [Fact]
        public void PairedGloveConnectsAndReconnectsAfterRestart()
        {
            // One folder is shared so that the second run starts with the PlayerPrefs the first
            // run saved.
            var data = App.NewDataFolder();
            Isolated.Run(typeof(GloveTests), nameof(PairAndConnectBody), data);
            Isolated.Run(typeof(GloveTests), nameof(ReconnectAfterRestartBody), data);
        }

        public static void PairAndConnectBody(string data)
        {
            using var app = StartWithLeftGlove(data, out var glove);
            Assert.True(glove.IsConnected);
            Assert.True(Gloves[LeftId].IsPaired);
            // The pairing is saved as JSON under BlePairedDevices and carries the hex id.
            Assert.Contains("\"Id\":\"0x1A\"", PlayerPrefs.GetString(PlayerPrefKeys.BlePairedDevices));
        }

        public static void ReconnectAfterRestartBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_GAME);
            // The glove counts as paired straight after start, before any connection, so the
            // pairing was read back from PlayerPrefs.
            Assert.True(Gloves[LeftId].IsPaired);
            FakeGlove.Reconnect(app);
            Assert.True(Gloves[LeftId].IsConnected);
        }

        [Fact] public void AnotherGlovePickedForAConnectedHandTakesItsPlace() => Isolated.Run(typeof(GloveTests), nameof(AnotherGloveBody), App.NewDataFolder());
        public static void AnotherGloveBody(string data)
        {
            using var app = StartWithLeftGlove(data, out var first);
            // Picking glove 30 for the already connected left hand connects it, and it unpairs as
            // well as disconnects glove 26.
            var other = FakeGlove.Connect(app, Handedness.LEFT, 30).Device;
            Assert.True(other.IsConnected && Gloves[30].IsConnected);
            Assert.False(first.IsConnected || Gloves[LeftId].IsConnected || Gloves[LeftId].IsPaired);
        }

        [Fact]
        public void MalformedSavedPairingsAndCalibrationsAreIgnored()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(GloveTests), nameof(SaveMalformedBody), data);
            Isolated.Run(typeof(GloveTests), nameof(StartWithMalformedBody), data);
        }

        public static void SaveMalformedBody(string data)
        {
            // Written after the shutdown, which saves the calibrations itself.
            App.Start(data).Dispose();
            // A cut-off JSON array for the pairings and plain text for the calibrations: both must
            // be ignored on the next start rather than stop it.
            PlayerPrefs.SetString(PlayerPrefKeys.BlePairedDevices, "[{\"Name\":");
            PlayerPrefs.SetString(PlayerPrefKeys.Calibrations, "not json");
            PlayerPrefs.Save();
        }

        public static void StartWithMalformedBody(string data)
        {
            using var app = App.Start(data);
            Assert.Empty(Gloves);
            Assert.Empty(App.Find<CalibrationManager>().CalibrateState.GetCalibratedStates());
            var glove = BleApi.Simulator.AddGlove(LeftName, -60, LeftId);
            app.Until(() => Gloves.ContainsKey(LeftId), what: "glove listed");
            // 60 frames give the program time to reconnect. It must not, because the malformed
            // pairing list was discarded and glove 26 counts as unpaired.
            app.Frames(60);
            Assert.False(glove.IsConnected);
        }

        [Fact] public void ScanStopsWhenBothHandsConnectAndResumesWhenOneDrops() => Isolated.Run(typeof(GloveTests), nameof(ScanStopsAndResumesBody), App.NewDataFolder());
        public static void ScanStopsAndResumesBody(string data)
        {
            using var app = StartWithLeftGlove(data, out _);
            // Scanning goes on while only one hand is connected.
            Assert.True(BleApi.Simulator.IsScanning);
            var right = FakeGlove.Connect(app, Handedness.RIGHT, 27).Device;
            app.Until(() => !BleApi.Simulator.IsScanning, what: "scan stopped");

            // Dropping the right glove restarts the scan. It stays paired, so switching it back on
            // reconnects it without picking it again, and the scan stops once more.
            right.SwitchOff();
            app.Until(() => BleApi.Simulator.IsScanning, what: "scan resumed");
            Assert.False(Gloves[27].IsConnected);

            right.SwitchOn();
            app.Until(() => Gloves[27].IsConnected && !BleApi.Simulator.IsScanning, what: "paired glove reconnected");
        }

        [Fact] public void SensorDataAndBatteryReachTheProgram() => Isolated.Run(typeof(GloveTests), nameof(SensorDataAndBatteryBody), App.NewDataFolder());
        public static void SensorDataAndBatteryBody(string data)
        {
            using var app = StartWithLeftGlove(data, out var glove);
            Send(glove, Caps(100));
            // The first packet is given two frames to be handled before subscribing, so the count
            // below covers only the 60 frames that follow.
            app.Frames(2);
            var received = new List<GloveSensorData>();
            using var subscription = GloveManager.SensorDataByGlove.GetGloveStream(LeftGlove).Subscribe(received.Add);
            app.Frames(60);
            // One packet was sent, yet about one reading per frame arrives: the stream repeats the
            // latest data each frame. The range allows one frame either way.
            Assert.InRange(received.Count, 59, 61);
            var last = received.Last();
            Assert.Equal(Caps(100), last.CapacitancesRaw);
            // The packet set X and W to 0.5; Quaternion's constructor takes x, y, z, w in that
            // order.
            Assert.Equal(new Quaternion(0.5f, 0, 0, 0.5f), last.GloveOrientation.Orientation);
            Assert.Equal(new Vector3(0, -9.8f, 0), last.GloveOrientation.Accelerometer);
            Assert.Equal(new Vector3(0, 0, 1), last.GloveOrientation.Gyroscope);

            // A packet with the wrong sensor count is dropped: nothing is emitted until a whole one.
            Send(glove, Caps(0, 19));
            app.Frames(2);
            // The count is taken after the bad packet has had two frames, so nothing from it can
            // still be pending.
            var count = received.Count;
            app.Frames(30);
            Assert.Equal(count, received.Count);
            Send(glove, Caps(0));
            app.Frames(2);
            Assert.True(received.Count > count);

            // Notify is retried until it succeeds, since it fails until the program has subscribed
            // to the battery characteristic.
            app.Until(() => glove.Notify(RealityDevice.BATTERY_SERVICE_UUID, RealityDevice.BATTERY_LEVEL_CHARACTERISTIC_UUID, new byte[] { 57 }), what: "battery subscribed");
            app.Until(() => Gloves[LeftId].BatteryPercent == 57, what: "battery shown");
        }

        [Fact]
        public void CalibrationNormalisesAndIsRestoredAfterRestart()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(GloveTests), nameof(CalibrateBody), data);
            Isolated.Run(typeof(GloveTests), nameof(CalibrationRestoredBody), data);
        }

        public static void CalibrateBody(string data)
        {
            // A static setting, so it is set before App.Start and before the manager can read it.
            CalibrationManager.CountFramesRequiredForNormalisation = 60;
            // No using here: the app is disposed by hand at the end so that the saved calibration
            // file can be checked after shutdown.
            var app = StartWithLeftGlove(data, out var glove);
            // Switched off and on again by the engine, the manager still follows the settings.
            var manager = App.Find<CalibrationManager>().gameObject;
            manager.SetActive(false);
            manager.SetActive(true);
            Screens.Toggle("Save Training Data").value = true;
            var frame = 0;
            // The offset cycles 0, 5, …, 45 with the frame counter; frame 13 gives 13 % 10 * 5 =
            // 15, so Caps(15) = 15…34. Each sensor i thus sees values from i to i + 45, which is
            // the range asserted after calibration.
            void Stream() => Send(glove, Caps(frame++ % 10 * 5));
            // Stream runs inside the condition, so a packet is sent on every check and the glove
            // keeps feeding the panel and the calibration.
            app.Until(() => { Stream(); return App.All<CalibrationContent>(where: c => c.Glove == LeftGlove).Count == 1; }, what: "glove in the panel");
            var content = App.One<CalibrationContent>(where: c => c.Glove == LeftGlove);
            var calibration = () => App.Find<CalibrationManager>().CalibrateState.GetCalibrationState(LeftGlove);
            Assert.Equal(CalibrationStatus.Uncalibrated, calibration().Status);

            // The panel entry has a single button, and clicking it starts calibration for that
            // glove.
            App.Click(App.One<Button>(content));
            app.Until(() => { Stream(); return App.One<ProgressBar>(content).value > 0; }, what: "progress shown");
            // Starting again while calibrating is refused and keeps the progress.
            var progress = calibration().Progress;
            Assert.ThrowsAny<Exception>(() => CalibrationContent.StartCalibration(LeftGlove));
            Assert.Equal((CalibrationStatus.Calibrating, progress), (calibration().Status, calibration().Progress));
            app.Until(() => { Stream(); return calibration().Status == CalibrationStatus.Calibrated; }, what: "calibrated");
            Assert.All(calibration().SensorRanges.Select((r, i) => (r, i)), x => Assert.Equal(new Range(x.i, x.i + 45), x.r));

            var normalised = new List<float[]>();
            using (CalibrationManager.GloveSensorDataProcessed.GetGloveStream(LeftGlove).Subscribe(x => normalised.Add(x.GetProcess(CapacitancesProcess.NORMALIZED))))
            {
                // Each sensor now reads 9 above its minimum, a fifth of its 45-wide range, and
                // every normalised value is expected to be 200.
                Send(glove, Caps(9));
                app.Frames(2);
            }
            Assert.All(normalised.Last(), v => Assert.Equal(200f, v, 3));

            app.Dispose();
            // Disposing the app saves the calibration as exactly one file in the Calibrations
            // folder.
            Assert.Single(Directory.GetFiles(Path.Combine(data, "Calibrations")));
        }

        public static void CalibrationRestoredBody(string data)
        {
            using var app = App.Start(data);
            var calibration = App.Find<CalibrationManager>().CalibrateState.GetCalibrationState(LeftGlove);
            Assert.Equal(CalibrationStatus.Calibrated, calibration.Status);
            // Sensor 3's range from the first run, (3, 3 + 45), comes back after restart.
            Assert.Equal(new Range(3, 48), calibration.SensorRanges[3]);
        }

        [Fact]
        public void SmoothingPassesFramesThroughForBufferOfZeroOrOne()
        {
            // A frame with a single capacitance, so the smoothed output can be read from index 0.
            static GloveSensorDataProcessed Frame(float value) => new(LeftGlove, 0, 0, new[] { value }, default);
            // The input array is pushed through the operator and the results are collected,
            // waiting on .Result for them.
            static List<GloveSensorDataProcessed> Smooth(int bufferSize) =>
                new[] { Frame(4), Frame(2), Frame(1) }.ToObservable().SmoothCapacitancesWithExponentialWeights(0.5f, bufferSize).ToArrayAsync().Result.ToList();

            // With a buffer of 0 or 1, the frames come out unchanged and carry only one processed
            // layer, so no smoothed layer is added.
            foreach (var bufferSize in new[] { 0, 1 })
            {
                var frames = Smooth(bufferSize);
                Assert.Equal(new[] { 4f, 2f, 1f }, frames.Select(f => f.Capacitances[0]));
                Assert.All(frames, f => Assert.Single(f.ProcessedCapacitances));
            }

            // Newest weighted 1, then 0.5, then 0.25: (1 + 1 + 1) / 1.75.
            Assert.Equal(3 / 1.75f, Smooth(3).Last().GetProcess(CapacitancesProcess.SMOOTHED)[0], 5);
        }
    }
}
