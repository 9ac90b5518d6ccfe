/*
 * Checks each output of the program from outside it. A local OscServer stands in for the OpenXR
 * runtime on OpenXrOscClient.Port, and SendOsc sends UDP to OpenXrOscServer.Port. Driver serves
 * the OpenGloves named pipe, and steamvr.vrsettings sits in the data folder. Haptics are read back
 * from the simulated glove's writes. Wait sleeps 2 ms per frame so socket and pipe threads make
 * progress, and Log redirects console output for assertions on logged text. Tests made of two
 * Isolated.Run bodies on one data folder check what survives a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using OscCore;
using R3;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace CytaZo.Tests
{
    /// <summary>
    /// The outputs through the program: OSC to and from an OpenXR runtime on 127.0.0.1, the
    /// OpenGloves driver's pipe, SteamVR's settings file, the connection mode, the feature flags
    /// and the haptics written back to the glove.
    /// </summary>
    public class OutputTests
    {
        /// <summary>
        /// OSC addresses the program sends to the runtime, or receives haptics on.
        /// </summary>
        private const string Kinematic = "/v1/animation/kinematic/all";
        private const string Controller = "/v1/controller_input/all";
        private const string Offset = "/v1/config/set_tracker_offset/all";
        private const string Location = "/v1/config/set_tracker_location/all";
        private const string Haptic = "/v1/output/haptic";

        /// <summary>
        /// The addresses the fake runtime records. Kinematic appears only once an animation is
        /// captured, so the first wait expects the other six.
        /// </summary>
        private static readonly string[] RuntimeAddresses = { Controller, "/v1/orientation/all", Kinematic,
            "/v1/config/tracker_offset_calibration/all", Offset, Location, "/v1/config/set_tracker_source/all" };

        /// <summary>
        /// Frames until the condition holds, giving sockets and pipes time.
        /// </summary>
        private static void Wait(App app, Func<bool> condition, string what = "condition") =>
            app.Until(() => { Thread.Sleep(2); return condition(); }, 1500, what);

        private static void SendOsc(string address, params object[] values)
        {
            // A new client per message, sent to the loopback port that OpenXrOscServer listens on.
            using var udp = new UdpClient();
            var message = OscMessage.Construct(address, values);
            udp.Send(message, message.Length, "127.0.0.1", OpenXrOscServer.Port);
        }

        /// <summary>
        /// Parses every write to the haptic characteristic, in write order. The list is rebuilt on
        /// each call, so the counts grow as writes arrive.
        /// </summary>
        private static List<HapticPacket> Haptics(FakeGlove glove) => glove.Device.Writes
            .Where(w => w.CharacteristicUuid == RealityDevice.HAPTIC_CHARACTERISTIC_UUID)
            .Select(w => HapticPacket.Parser.ParseFrom(w.Payload)).ToList();

        /// <summary>
        /// The direct waveform's amplitude and duration as a pair.
        /// </summary>
        private static (uint, float) Direct(HapticPacket packet) => (packet.Direct.WaveformAmplitude, packet.Direct.WaveformDuration);

        /// <summary>
        /// Start Capture in the articulation window, which opens once the glove is calibrated.
        /// </summary>
        private static void CaptureAnimation(App app, FakeGlove glove)
        {
            // Holds zero so the capture's start sees a flat hand.
            glove.Hold(FakeGlove.Caps(0));
            app.Until(() => ArticulationProfileWindow.WindowOpenStatus[Handedness.LEFT].Value, what: "animation window");
            // The Start Capture button is taken from the one articulation window that is shown.
            App.Click(Screens.Button("Start Capture", App.All<ArticulationProfileWindow>(where: w => App.IsShown(w)).Single()));
            // Each check holds caps 500 for 3 frames. It passes once bones are defined and
            // controller output is back on, which means the capture has ended.
            app.Until(() => glove.Frame(FakeGlove.Caps(500)) is { BoneTransforms.IsDefined: true, Controller.IsControllerOutputDisabled: false }, what: "animation captured");
        }

        private static void BindPose(App app, FakeGlove glove, ControllerButton button, float[] caps)
        {
            glove.Hold(caps);
            glove.BindPose(button);
            // Waits only a fixed PoseCaptureFrames + 2 frames: 32 with the 30 set by
            // StartCalibrated.
            app.Frames(MLModelManager.PoseCaptureFrames + 2);
        }

        /// <summary>
        /// What the program logs to the console while it lives.
        /// </summary>
        private sealed class Log : IDisposable
        {
            /// <summary>
            /// The console's writers at construction are kept so Dispose can restore them.
            /// </summary>
            private readonly TextWriter _out = Console.Out, _error = Console.Error, _writer;
            private readonly StringWriter _text = new();

            public Log()
            {
                // The program may write from other threads, so every write goes through a
                // synchronized wrapper. Text locks on that same wrapper, which the wrapper's own
                // methods lock on, so a read never overlaps a write.
                _writer = TextWriter.Synchronized(_text);
                Console.SetOut(_writer);
                Console.SetError(_writer);
            }

            public string Text { get { lock (_writer) return _text.ToString(); } }

            public void Dispose() { Console.SetOut(_out); Console.SetError(_error); }
        }

        /// <summary>
        /// An Output record as the driver writes it (Output is blittable: its bytes are the record).
        /// </summary>
        private static byte[] Record(Output output) => MemoryMarshal.AsBytes(new[] { output }.AsSpan()).ToArray();

        /// <summary>
        /// Picks the other mode in the settings' connection mode dropdown and, once what was under
        /// way has landed, this one again.
        /// </summary>
        private static void SwitchModeAndBack(App app, ConnectionMode mode, Action whileAway = null)
        {
            // The connection mode dropdown is the only one listing OPENXR, and One throws if not
            // exactly one matches.
            var dropdown = App.One<DropdownField>(where: d => d.choices.Contains(nameof(ConnectionMode.OPENXR)));
            dropdown.value = (mode == ConnectionMode.OPENXR ? ConnectionMode.STEAMVR : ConnectionMode.OPENXR).ToString();
            // 200 ms and two frames let the switch away take effect before whileAway runs and the
            // mode is switched back.
            Thread.Sleep(200);
            app.Frames(2);
            whileAway?.Invoke();
            dropdown.value = mode.ToString();
        }

        /// <summary>
        /// An Output record of type Haptic carrying the given amplitude and duration.
        /// </summary>
        private static byte[] HapticOutput(float amplitude, float duration) => Record(new Output { type = OutputDataType.Haptic,
            data = new OutputData { haptic_data = new OutputHapticData { amplitude = amplitude, duration = duration } } });

        /// <summary>
        /// The OpenGloves driver's end of the left hand's pipe: keeps the last InputData record read.
        /// </summary>
        private sealed class Driver : IDisposable
        {
            /// <summary>
            /// The pipe allows 2 server instances, so a second Driver can be created while the
            /// first still exists, as at 860.
            /// </summary>
            private readonly NamedPipeServerStream _pipe = new("vrapplication\\input\\glove\\v3\\left",
                PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            /// <summary>
            /// Null until a whole record has been read.
            /// </summary>
            private InputData? _last;

            /// <summary>
            /// Runs in the background: waits for the program to connect, then reads records of
            /// Marshal.SizeOf&lt;InputData&gt;() bytes in a loop until a read throws.
            /// </summary>
            public Driver() => Task.Run(async () =>
            {
                await _pipe.WaitForConnectionAsync();
                var record = new byte[Marshal.SizeOf<InputData>()];
                while (true)
                {
                    _pipe.ReadExactly(record);
                    // The buffer is pinned so its address stays fixed while PtrToStructure copies
                    // from it.
                    var handle = GCHandle.Alloc(record, GCHandleType.Pinned);
                    // _pipe is the lock shared with Last, so a reader never sees a half-written
                    // value.
                    lock (_pipe) _last = Marshal.PtrToStructure<InputData>(handle.AddrOfPinnedObject());
                    handle.Free();
                }
            });

            public InputData? Last { get { lock (_pipe) return _last; } }

            /// <summary>
            /// Writes the bytes as given. The tests send whole records, and also pieces of one
            /// record.
            /// </summary>
            public void Send(byte[] output) => _pipe.Write(output);

            public void Dispose() => _pipe.Dispose();
        }

        [Fact] public void OpenXrOutSendsFramesAndTrackerSettings() => Isolated.Run(typeof(OutputTests), nameof(OpenXrOutBody), App.NewDataFolder());
        public static void OpenXrOutBody(string data)
        {
            // Set before the start; the runtime then receives status messages every 0.5 s.
            OpenXrOscClient.StatusIntervalSeconds = 0.5f;
            var last = new ConcurrentDictionary<string, OscMessageValues>();
            // The fake runtime keeps only the latest message for each address.
            using var runtime = new OscServer(OpenXrOscClient.Port, 8192);
            foreach (var address in RuntimeAddresses) runtime.TryAddMethod(address, v => last[address] = v);
            using var app = FakeGlove.StartCalibrated(data, out var glove, ProductNames.XR_TRAIN);

            Wait(app, () => last.Count == RuntimeAddresses.Length - 1, "frames and tracker settings");
            Assert.False(last.ContainsKey(Kinematic));
            // Element 2 of the controller message is 1 and element 4 is the device name.
            Assert.Equal((1, "Reality Glove"), (last[Controller].ReadIntElement(2), last[Controller].ReadStringElement(4)));
            Assert.Equal((int)OpenXrTrackerLocation.PALM, last[Location].ReadIntElement(5));
            Assert.Equal(1f, last[Offset].ReadFloatElement(11));

            // Bone transforms come with the frames once an animation is captured.
            CaptureAnimation(app, glove);
            Wait(app, () => last.ContainsKey(Kinematic), "kinematic");
            // The kinematic message has 5 elements plus 7 per Bone value.
            Assert.Equal(5 + 7 * Enum.GetValues<Bone>().Length, last[Kinematic].ElementCount);

            // Switched to SteamVR and back, the client sends again.
            SwitchModeAndBack(app, ConnectionMode.OPENXR, last.Clear);
            Wait(app, () => last.ContainsKey(Controller) && last.ContainsKey(Location), "frames after the mode switch");
        }

        [Fact]
        public void RuntimeOffsetsAreAppliedAndRestored()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(OutputTests), nameof(RuntimeOffsetsBody), data);
            Isolated.Run(typeof(OutputTests), nameof(OffsetsRestoredBody), data);
        }

        /// <summary>
        /// Offsets held in OpenXrTrackerManager's state for the right hand.
        /// </summary>
        private static OffsetData RightOffsets => OpenXrTrackerManager.GetState(Handedness.RIGHT).Value.Offsets;

        public static void RuntimeOffsetsBody(string data)
        {
            using var app = App.Start(data);
            // The leading 2 lands in the right hand's offsets, as the wait checks. The rotation
            // (0, 0.6, 0, 0.8) has unit length, because 0.36 + 0.64 = 1.
            SendOsc("/v1/config/calibrated_tracker_offset", 2, 0.1f, 0.2f, 0.3f, 0f, 0.6f, 0f, 0.8f);
            Wait(app, () => RightOffsets.Position == new Vector3(0.1f, 0.2f, 0.3f), "offsets");
            Assert.Equal(new Quaternion(0, 0.6f, 0, 0.8f), RightOffsets.Rotation);
        }

        public static void OffsetsRestoredBody(string data)
        {
            using var app = App.Start(data);
            // A fresh start reads back the stored offsets without any new OSC message.
            Assert.Equal((new Vector3(0.1f, 0.2f, 0.3f), new Quaternion(0, 0.6f, 0, 0.8f)), (RightOffsets.Position, RightOffsets.Rotation));
        }

        [Fact] public void RuntimeHapticReachesThatHandsGloveAndBadMessagesAreDropped() => Isolated.Run(typeof(OutputTests), nameof(RuntimeHapticBody), App.NewDataFolder());
        public static void RuntimeHapticBody(string data)
        {
            // The log is created before the start, so messages logged during startup are captured
            // too.
            using var log = new Log();
            using var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            var glove = FakeGlove.Connect(app);

            // Hand 1 reaches the connected left glove, with amplitude 200 and duration 0.25.
            SendOsc(Haptic, 1, 200, 0, 0.25f);
            Wait(app, () => Haptics(glove).Count == 1, "haptic written");
            Assert.Equal((200u, 0.25f), Direct(Haptics(glove)[0]));

            SendOsc(Haptic, 0, 200, 0, 0.25f);
            SendOsc(Haptic, 1, 200);
            SendOsc(Haptic, 2, 200, 0, 0.25f);
            // The application name is sent last, and its log line is awaited as a sign that the
            // messages before it were handled.
            SendOsc("/v1/config/application_name", "Some Game");
            Wait(app, () => log.Text.Contains("Application name Some Game"), "name logged");
            Assert.Single(Haptics(glove));
            Assert.Contains("Could not parse message for /v1/output/haptic: Received unknown handedness", log.Text);
            // Splitting on the message gives one more piece than there are matches, so the three
            // bad haptics produced two parse failures.
            Assert.Equal(2, log.Text.Split("Could not parse message for /v1/output/haptic").Length - 1);

            // Switched off and on again by the engine, the Bluetooth manager reconnects the glove
            // and sends haptics again.
            var ble = App.Find<BleManager>().gameObject;
            // Deactivating and reactivating the GameObject runs the Bluetooth manager's disable
            // and enable.
            ble.SetActive(false);
            ble.SetActive(true);
            // The same simulated device is passed in, so the write count keeps going from 1.
            FakeGlove.Reconnect(app, device: glove.Device);
            SendOsc(Haptic, 1, 100, 0, 0.5f);
            Wait(app, () => Haptics(glove).Count == 2, "haptic written after the restart");
        }

        [Fact] public void OpenXrTrackerOptionsAreStoredAndCalibrationRuns() => Isolated.Run(typeof(OutputTests), nameof(TrackerOptionsBody), App.NewDataFolder());
        public static void TrackerOptionsBody(string data)
        {
            var sounds = new List<string>();
            using var app = App.Start(data, ProductNames.XR_TRAIN);
            Screens.AcceptFirstRun(app);
            using var played = AudioManager.PlayAudio.Subscribe(clip => sounds.Add(clip.name));
            var options = App.All<OpenXrTrackerOptions>().First();
            var state = OpenXrTrackerManager.GetState(Handedness.LEFT);
            // The first dropdown sets the location and the second sets the source.
            App.All<DropdownField>(options)[0].value = nameof(OpenXrTrackerLocation.WRIST);
            App.All<DropdownField>(options)[1].value = nameof(OpenXrTrackerSource.TRACKER);
            Assert.Equal((OpenXrTrackerLocation.WRIST, OpenXrTrackerSource.TRACKER), (state.Value.TrackerLocation, state.Value.TrackerSource));
            // Both choices are stored as 1, the integers PlayerPrefs hold for WRIST and TRACKER.
            Assert.Equal((1, 1), (PlayerPrefs.GetInt(PlayerPrefKeys.OpenXrLocationLeft), PlayerPrefs.GetInt(PlayerPrefKeys.OpenXrSourceLeft)));

            App.Click(Screens.Button("Calibrate Offsets", options));
            // 150 frames at FrameSeconds are 2.5 s and put the calibration near half. A further
            // 152 frames finish it and reset the progress to 0.
            app.Frames(150);
            Assert.True(state.Value.IsCalibrating);
            Assert.InRange(state.Value.CalibrationProgress, 45, 55);
            app.Frames(152);
            Assert.Equal((false, 0f), (state.Value.IsCalibrating, state.Value.CalibrationProgress));

            App.Click(Screens.Button("Calibrate Offsets", options));
            app.Frames(10);
            App.Click(Screens.Button("Cancel", options));
            app.Frames(1);
            Assert.False(state.Value.IsCalibrating);
            // Cancelling plays CalibrationEnd just as a finished calibration does.
            Assert.Equal(new[] { "CalibrationStart", "CalibrationEnd", "CalibrationStart", "CalibrationEnd" }, sounds);
        }

        [Fact] public void SteamVrOutWritesRecordsReadsHapticsAndReconnects() => Isolated.Run(typeof(OutputTests), nameof(SteamVrOutBody), App.NewDataFolder());
        public static void SteamVrOutBody(string data)
        {
            // The pipe exists before the start, so the program's connection attempt finds it.
            using var driver = new Driver();
            using var app = FakeGlove.StartCalibrated(data, out var glove);
            // The left hand's connection status, projected from the state stream into a property
            // that can be read at any time.
            var status = OpenGloveManager.ConnectionStates.Select(x => x.GetConnectionStatus(Handedness.LEFT)).ToReadOnlyReactiveProperty();
            Wait(app, () => status.CurrentValue.IsConnected && driver.Last != null, "driver connected");

            // REALITY scaling of the sliders with the settings file's plain values (scalings 1).
            CaptureAnimation(app, glove);
            var s = glove.Frame(FakeGlove.Caps(250)).Sliders;
            Assert.True(s.IndexBend1 > 0);
            // 20 flexion values, four per finger from thumb to pinky. The thumb's fourth entry and
            // each other finger's first entry are 0.
            var expected = new[] { s.ThumbBend1, s.ThumbBend2, s.ThumbBend3, 0, 0, s.IndexBend1, s.IndexBend2, s.IndexBend3, 0,
                s.MiddleBend1, s.MiddleBend2, s.MiddleBend3, 0, s.RingBend1, s.RingBend2, s.RingBend3, 0, s.PinkyBend1, s.PinkyBend2, s.PinkyBend3 };
            Wait(app, () => driver.Last.Value.flexion.SequenceEqual(expected), "scaled record");
            // The index splay is scaled down by how far its first joint is bent.
            Assert.Equal((s.ThumbSplay, s.IndexSplay * (1 - s.IndexBend1)), (driver.Last.Value.splay[0], driver.Last.Value.splay[1]));

            // The touch poses of the settings file while their buttons are pressed.
            BindPose(app, glove, ControllerButton.PINCH, FakeGlove.Caps(100, 900, 0, 1));
            // While PINCH is pressed, the first 8 flexion values are replaced by fixed pose
            // values.
            Wait(app, () => driver.Last.Value.flexion.Take(8).SequenceEqual(new[] { 0.5f, 0.4f, 0.3f, 0, 0, 0.5f, 0.5f, 0.4f }), "pinch pose");
            BindPose(app, glove, ControllerButton.PINKY_TOUCH, FakeGlove.Caps(100, 900, 2, 3));
            // PINKY_TOUCH sets the thumb's first joint to 0.9 and the pinky's first joint to 0.6.
            Wait(app, () => driver.Last.Value.flexion[0] == 0.9f && driver.Last.Value.flexion[17] == 0.6f, "pinky touch pose");

            // Records are read by their type tag; out-of-range haptics are dropped.
            foreach (var record in new[] { Record(new Output { type = OutputDataType.FetchInfo }), HapticOutput(1.5f, 0.25f), HapticOutput(0.5f, -1), HapticOutput(0.5f, 0.25f) })
                driver.Send(record);
            Wait(app, () => Haptics(glove).Count == 1, "haptic written");
            Assert.Equal((127u, 250f), Direct(Haptics(glove).Single()));
            // A record that arrives in two pieces is read whole.
            var pieces = HapticOutput(0.5f, 0.25f);
            // The record is split after byte 10, with 50 ms between the two writes, and is still
            // read as one whole record.
            driver.Send(pieces[..10]);
            Thread.Sleep(50);
            driver.Send(pieces[10..]);
            Wait(app, () => Haptics(glove).Count == 2, "haptic in pieces written");

            // Tracker offset calibration: five seconds of records marked calibrate.
            var sounds = new List<string>();
            using var played = AudioManager.PlayAudio.Subscribe(clip => sounds.Add(clip.name));
            var tracker = App.All<TrackerDropdown>().First();
            // Choosing Custom makes the tracker's Calibrate Offsets button available here.
            App.One<DropdownField>(tracker).value = "Custom";
            App.Click(Screens.Button("Calibrate Offsets", tracker));
            Wait(app, () => driver.Last.Value.calibrate, "calibrating");
            // 300 frames at 1/60 s are the five seconds of records marked calibrate.
            app.Frames(300);
            Wait(app, () => !driver.Last.Value.calibrate, "calibrated");
            Assert.Equal(new[] { "CalibrationStart", "CalibrationEnd" }, sounds);

            // A second pipe instance, within the limit of 2, is ready before Reconnect makes the
            // program connect again.
            using var restarted = new Driver();
            App.Click(Screens.Button("Reconnect"));
            Wait(app, () => restarted.Last != null, "link restarted");

            // Switched to OpenXR and back, the links start again.
            driver.Dispose();
            // The first instance is disposed first, so the third fits under the limit of 2.
            using var third = new Driver();
            SwitchModeAndBack(app, ConnectionMode.STEAMVR);
            Wait(app, () => third.Last != null, "link after the mode switch");

            third.Dispose();
            restarted.Dispose();
            // With no pipe left to connect to, exactly one connection display shows the failure
            // message.
            Wait(app, () => App.All<ConnectionDisplay>(where: d => d.ConnectionState.Message == OpenGloveManager.DisconnectedFailedToConnect).Count == 1, "failure shown");
        }

        /// <summary>
        /// Each row gives the file's text before the start (or null for no file), the expected
        /// status, and the tracker sources the file should then hold.
        /// </summary>
        [Theory]
        [InlineData("{\"cytazo_tracker_settings\":{\"left_tracker_source\":1,\"right_tracker_source\":0},\"other\":1}", "Synced", "1,0")]
        [InlineData("{\"other\":1}", "PleaseRestartSteamVr", "0,0")]
        [InlineData("{\"cytazo_tracker_settings\":{\"left_tracker_source\":7,\"right_tracker_source\":0},\"other\":1}", "FailedToParseTraker", "0,0")]
        [InlineData(null, "CannotFindSteamVrInstallationFolder", null)]
        public void SteamVrTrackerSettingsFile(string file, string status, string makes) =>
            Isolated.Run(typeof(OutputTests), nameof(TrackerFileBody), App.NewDataFolder(), file, status, makes);

        /// <summary>
        /// Reads the tracker section's left and right sources as "left,right".
        /// </summary>
        private static string Makes(string path)
        {
            var section = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))["cytazo_tracker_settings"];
            return $"{section["left_tracker_source"]},{section["right_tracker_source"]}";
        }

        /// <summary>
        /// Both sources are 0.
        /// </summary>
        private const string Synced = "{\"cytazo_tracker_settings\":{\"left_tracker_source\":0,\"right_tracker_source\":0}}";

        public static void TrackerFileBody(string data, string file, string status, string makes)
        {
            // The file is there before the start, which reads it.
            var path = Path.Combine(data, "steamvr.vrsettings");
            // For the null row no file is written, and the start finds none.
            if (file != null) File.WriteAllText(path, file);
            using var app = App.Start(data, steamVrSettingsPath: path);
            var state = TrackerManager.GetState();
            Assert.Equal(status, state.GetSteamVrStatus().ToString());
            // Without a file only the status is checked.
            if (file == null) return;
            Assert.Equal(makes, Makes(path));
            // The state's tracker makes agree with the sources in the file.
            Assert.Equal(makes, $"{(int)state.GetTracker(Handedness.LEFT)},{(int)state.GetTracker(Handedness.RIGHT)}");
            // Keys outside the tracker section survive the rewrite.
            Assert.Equal(1, (int)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))["other"]);
        }

        [Fact] public void ChosenTrackerMakeIsWrittenAndReconnectRereads() => Isolated.Run(typeof(OutputTests), nameof(ChosenMakeBody), App.NewDataFolder());
        public static void ChosenMakeBody(string data)
        {
            var path = Path.Combine(data, "steamvr.vrsettings");
            File.WriteAllText(path, Synced);
            using var app = App.Start(data, steamVrSettingsPath: path);
            Screens.AcceptFirstRun(app);
            var right = App.All<TrackerDropdown>()[1];
            App.One<DropdownField>(right).value = "Custom";
            // Choosing Custom for the right tracker writes 1 for the right source, and the status
            // then asks for a SteamVR restart.
            Assert.Equal(("0,1", SteamVrStatus.PleaseRestartSteamVr), (Makes(path), TrackerManager.GetState().GetSteamVrStatus()));
            Assert.Contains(App.All<Label>(right), l => l.text == "Restart SteamVR and Reconnect.");

            // The file is changed behind the program, and Reconnect re-reads it: left source 1
            // gives Custom for the left hand.
            File.WriteAllText(path, "{\"cytazo_tracker_settings\":{\"left_tracker_source\":1,\"right_tracker_source\":1}}");
            App.Click(Screens.Button("Reconnect"));
            Assert.Equal((TrackerMake.Custom, SteamVrStatus.Synced), (TrackerManager.GetState().GetTracker(Handedness.LEFT), TrackerManager.GetState().GetSteamVrStatus()));
            Assert.Equal("Custom", App.One<DropdownField>(App.All<TrackerDropdown>()[0]).value);
        }

        private static bool IsOpenXrActive => App.Find<OpenXrOscClient>().gameObject.activeSelf;
        private static bool IsSteamVrActive => App.Find<OpenGloveManager>().gameObject.activeSelf;

        [Fact]
        public void ChosenConnectionModeIsStoredAndWinsAtNextStart()
        {
            var data = App.NewDataFolder();
            Isolated.Run(typeof(OutputTests), nameof(ChooseModeBody), data);
            Isolated.Run(typeof(OutputTests), nameof(StoredModeBody), data);
        }

        public static void ChooseModeBody(string data)
        {
            using var app = App.Start(data);
            Screens.AcceptFirstRun(app);
            // The default edition starts in SteamVR mode, so only OpenGloveManager's GameObject is
            // active.
            Assert.Equal((false, true), (IsOpenXrActive, IsSteamVrActive));
            App.One<DropdownField>(where: d => d.choices.Contains("OPENXR")).value = "OPENXR";
            // Choosing OPENXR swaps which of the two GameObjects is active.
            Assert.Equal((true, false), (IsOpenXrActive, IsSteamVrActive));
        }

        public static void StoredModeBody(string data)
        {
            using var app = App.Start(data);
            // The mode stored by the first body wins over the edition's default at the next start.
            Assert.Equal((ConnectionMode.OPENXR, true, false), (ConnectionManager.CurrentConnectionMode.Value, IsOpenXrActive, IsSteamVrActive));
        }

        [Theory]
        [InlineData("CytaZo App for SteamVR", "STEAM_VR", false, "STEAMVR")]
        [InlineData("XR Train Internal", "XR_TRAIN", true, "OPENXR")]
        public void ProductNamePicksBuildTypeFlagsAndMode(string productName, string buildType, bool isInternal, string mode) =>
            Isolated.Run(typeof(OutputTests), nameof(ProductNameBody), App.NewDataFolder(), productName, buildType, isInternal, mode);

        public static void ProductNameBody(string data, string productName, string buildType, bool isInternal, string mode)
        {
            using var app = App.Start(data, productName);
            // The product name selects the build type.
            Assert.Equal(buildType, FeatureFlagsManager.BuildType.ToString());
            // The flags equal the registry entry for that build type, with Internal set by the
            // name's suffix.
            Assert.Equal(FeatureFlagsRegistry.Get(FeatureFlagsManager.BuildType) with { Internal = isInternal }, FeatureFlagsManager.Flags.Value);
            Assert.Equal(mode, ConnectionManager.CurrentConnectionMode.Value.ToString());
        }

        [Fact] public void UnknownProductNameStopsTheStart() => Isolated.Run(typeof(OutputTests), nameof(UnknownProductBody), App.NewDataFolder());
        public static void UnknownProductBody(string data)
        {
            using var log = new Log();
            using var app = App.Start(data, "Other App");
            // The start logs the mismatch, and no ConnectionManager is created.
            Assert.Contains("Unexpected product name Other App, does not match any of", log.Text);
            Assert.Null(App.Find<ConnectionManager>());
        }

        [Fact] public void EachFlagToggleChangesThatFlagAlone() => Isolated.Run(typeof(OutputTests), nameof(FlagTogglesBody), App.NewDataFolder());
        public static void FlagTogglesBody(string data)
        {
            using var app = App.Start(data, ProductNames.STEAM_VR + " internal");
            Screens.AcceptFirstRun(app);
            foreach (var (label, flag) in new[] { ("VMC Streaming", "VmcStreaming"), ("Early Access", "EarlyAccess"), ("Pinch", "Pinch"),
                         ("Pinky Touch", "PinkyTouch"), ("Reset Articulations On Capture", "ResetArticulationsOnCapture"),
                         ("Finger Splay", "FingerSplay"), ("Studio Glove Mode", "StudioGloveMode"), ("Internal", "Internal") })
            {
                var before = FeatureFlagsManager.Flags.Value;
                var toggle = Screens.Toggle(label);
                toggle.value = !toggle.value;
                var after = FeatureFlagsManager.Flags.Value;
                // Compares every FeatureFlags property before and after through reflection; only
                // the toggle's own flag may differ.
                Assert.Equal(new[] { flag }, typeof(FeatureFlags).GetProperties().Where(p => !Equals(p.GetValue(before), p.GetValue(after))).Select(p => p.Name));
            }
        }

        [Fact] public void HapticComponentsWriteToTheirGlove() => Isolated.Run(typeof(OutputTests), nameof(HapticComponentsBody), App.NewDataFolder());
        public static void HapticComponentsBody(string data)
        {
            using var app = App.Start(data, ProductNames.XR_GAME);
            Screens.AcceptFirstRun(app);
            var glove = FakeGlove.Connect(app);
            var device = App.Find<BleManager>().LeftGlove;
            var playback = device.gameObject.AddComponent<HapticRealTimePlayback>();
            // JsonUtility overwrites the component's serialized fields by name, turning on
            // playback at amplitude 200 for 40 ms.
            JsonUtility.FromJsonOverwrite("{\"_play\":true,\"_amplitude\":200,\"_durationMs\":40}", playback);
            app.Frames(3);
            var preset = device.gameObject.AddComponent<hapticPresetDemo>();
            preset.device = device;
            preset.presetEffect = WaveformEffect.Click;
            preset.play = true;
            app.Frames(3);

            var packets = Haptics(glove);
            // One write comes from each component: the direct one first, then the preset.
            Assert.Equal(2, packets.Count);
            Assert.Equal((200u, 40f), Direct(packets[0]));
            Assert.Equal(new[] { WaveformEffect.Click }, packets[1].Preset.WaveformEffect);
        }
    }
}
