/*
 * Drives pose bindings, finger animation and the model through the program's own UI on a
 * calibrated simulated left glove, and checks the DataFrames it emits. Each test body runs through
 * Isolated.Run in a fresh load context with a new data folder, so static state such as the capture
 * frame counts set by StartCalibrated starts anew. Pressed reads the controller of the last frame
 * after holding given capacitances. State and Animation each take the first value from a reactive
 * state stream. Bind feeds capacitances that follow the capture's progress until the pose reports
 * CAPTURED.
 */
using System;
using System.IO;
using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static CytaZo.ControllerButton;

namespace CytaZo.Tests
{
    /// <summary>
    /// Pose bindings, finger animations and the model, through the program on a calibrated left
    /// glove: the user's clicks raise the events MLModelManager handles, its DataFrames are read.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// Every sensor at 100. After the 0/1000 calibration sweep the normalised values equal the
        /// raw ones, so this is 10% of the range.
        /// </summary>
        private static readonly float[] Idle = FakeGlove.Caps(100);
        /// <summary>
        /// Sensors 0 to 4 at 900 and the rest at 100, built by Caps(rest, value, sensors).
        /// </summary>
        private static readonly float[] Grip = FakeGlove.Caps(100, 900, 0, 1, 2, 3, 4);

        /// <summary>
        /// Holds the capacitances for 3 frames and lists every ControllerButton the last frame's
        /// controller reports pressed. The array follows the order Enum.GetValues returns, which is
        /// the enum's value order, and the exact-array assertions depend on that order.
        /// </summary>
        private static ControllerButton[] Pressed(FakeGlove glove, float[] caps)
        {
            var controller = glove.Frame(caps).Controller;
            return Enum.GetValues<ControllerButton>().Where(controller.IsPressed).ToArray();
        }

        private static PoseControllerButton State(FakeGlove glove, ControllerButton button)
        {
            PoseControllerButton state = null;
            // The value is captured only if the stream emits while Subscribe runs; otherwise null
            // is returned. Single throws unless exactly one entry belongs to the button.
            PoseState.GloveButtonStates(glove.Glove).Take(1).Subscribe(x => state = x.Single(s => s.ButtonDisplayData.Button == button));
            return state;
        }

        private static CapturableState<AnimationKey> Animation(FakeGlove glove, string label = "Basic")
        {
            CapturableState<AnimationKey> state = null;
            // Item1 of the articulation state holds the per-glove capturable states. The label
            // picks one of them, and Single throws if that label is missing or repeated.
            ArticulationState.State.Take(1).Subscribe(x => state = x.Item1.GetPoseState(glove.Glove).Single(s => s.Id.Label == label));
            return state;
        }

        /// <summary>
        /// The button chosen on the controller and Bind Pose clicked on its panel, then the pose held
        /// until captured; the capacitances may follow the capture's progress (0..1).
        /// </summary>
        private static void Bind(App app, FakeGlove glove, ControllerButton button, Func<float, float[]> caps)
        {
            // The first report is the pose at progress 0, so the glove already holds it when the
            // capture starts.
            glove.Hold(caps(0));
            glove.BindPose(button);
            // On each frame the capacitances for the current progress are sent before the state is
            // checked. CaptureProgress runs 0..100 and is divided down to 0..1, so progress 50
            // sends caps(0.5). Because Send comes first, a failed notify keeps the loop stepping,
            // and Until gives up after 1200 frames.
            app.Until(() => glove.Send(caps(State(glove, button).CaptureProgress / 100)) && State(glove, button).State == PoseCaptureStatus.CAPTURED, what: $"{button} captured");
        }

        /// <summary>
        /// A fixed pose whose capacitances ignore the capture's progress.
        /// </summary>
        private static void Bind(App app, FakeGlove glove, ControllerButton button, float[] caps) => Bind(app, glove, button, _ => caps);

        /// <summary>
        /// The left glove's articulation window: the left panel comes first, and keeps the window
        /// of its default glove before the glove's own.
        /// </summary>
        private static ArticulationProfileWindow Window => App.All<ArticulationProfileWindow>(App.All<ProfilePanel>().First()).Last();

        /// <summary>
        /// Start Capture in the window, every sensor rising from 0 to 1000 with the capture.
        /// </summary>
        private static void CaptureBasic(App app, FakeGlove glove)
        {
            // Starts from zero so that the rising sweep in the Until matches the capture's start.
            glove.Hold(FakeGlove.Caps(0));
            App.Click(Screens.Button("Start Capture", Window));
            // Capacitances rise with progress: at 25 every sensor is at 250, and at 100 every
            // sensor is at 1000.
            app.Until(() => glove.Send(FakeGlove.Caps(1000 * Animation(glove).CaptureProgress / 100)) && Animation(glove).State == PoseCaptureStatus.CAPTURED, what: "Basic captured");
        }

        /// <summary>
        /// Each body gets its own data folder, so no bindings or files carry over between tests.
        /// </summary>
        [Fact] public void BindPosePressesItsButtonAndItsSingles() => Isolated.Run(typeof(ModelTests), nameof(BindPoseBody), App.NewDataFolder());
        public static void BindPoseBody(string data)
        {
            // The edition is "XR Game" with an Internal suffix rather than the default "XR Game".
            using var app = FakeGlove.StartCalibrated(data, out var glove, ProductNames.XR_GAME + " Internal");
            // IDLE is bound first, and later the idle capacitances are expected to press IDLE
            // alone.
            Bind(app, glove, IDLE, Idle);

            // GRIP is bound by hand here instead of through Bind, so the capture can be watched
            // part-way through.
            glove.Hold(Grip);
            glove.BindPose(GRIP);
            var pose = glove.Pose(GRIP);
            // StartCalibrated sets pose captures to 30 frames, so after 10 held frames the capture
            // is still running and its bar lies strictly between 0 and 100.
            glove.Hold(Grip, 10);
            Assert.Equal(PoseCaptureStatus.CAPTURING, State(glove, GRIP).State);
            Assert.InRange(App.One<ProgressBar>(pose).value, 1, 99);
            // No new report is sent here; the glove repeats its last report, so Grip keeps feeding
            // the capture.
            app.Until(() => State(glove, GRIP).State == PoseCaptureStatus.CAPTURED, what: "GRIP captured");

            Assert.Equal(new[] { GRIP }, Pressed(glove, Grip));
            // After 60 frames of Grip the scalar is at its full value and the held progress at
            // 100.
            var gripState = glove.Frame(Grip, 60).Controller.GetButtonState(GRIP);
            Assert.Equal(1f, gripState.Scalar, 3);
            Assert.Equal(100f, gripState.HeldProgress);
            // Sensors 0 to 4 at 500 sit halfway between the bound idle value 100 and the grip
            // value 900, giving a scalar of 0.5.
            var half = FakeGlove.Caps(100, 500, 0, 1, 2, 3, 4);
            Assert.Equal(0.5f, glove.Frame(half).Controller.GetButtonState(GRIP).Scalar, 3);
            App.One<Slider>(App.One<ScalarSensitivitySlider>(pose)).value = 1.6f;
            // The asserted 0.8 equals 0.5 × 1.6 for the same half grip after the sensitivity
            // change.
            Assert.Equal(0.8f, glove.Frame(half).Controller.GetButtonState(GRIP).Scalar, 3);
            Assert.Equal(new[] { IDLE }, Pressed(glove, Idle));

            // A combination, chosen as GRIP then TRIGGER on the controller, presses its singles too.
            var gripAndTrigger = FakeGlove.Caps(100, 900, 0, 1, 2, 3, 4, 10, 11, 12);
            // Sensors 0 to 4 and 10 to 12 are at 900, the grip sensors plus three more.
            Bind(app, glove, GRIP_AND_TRIGGER, gripAndTrigger);
            Assert.Equal(new[] { GRIP, TRIGGER, GRIP_AND_TRIGGER }, Pressed(glove, gripAndTrigger));
            // Grip alone still presses only GRIP, not the combination.
            Assert.Equal(new[] { GRIP }, Pressed(glove, Grip));

            // Pinch is predicted only while its flag is on.
            var pinch = FakeGlove.Caps(100, 900, 15, 16);
            // PINCH raises only sensors 15 and 16, so it does not overlap GRIP.
            Bind(app, glove, PINCH, pinch);
            Assert.Equal(new[] { PINCH }, Pressed(glove, pinch));
            Screens.Toggle("Pinch").value = false;
            // With the flag off, the same pinch capacitances fall back to IDLE.
            Assert.Equal(new[] { IDLE }, Pressed(glove, pinch));
        }

        [Fact] public void JoystickFollowsItsPathWithDeadzoneAndDpad() => Isolated.Run(typeof(ModelTests), nameof(JoystickBody), App.NewDataFolder());
        public static void JoystickBody(string data)
        {
            using var app = FakeGlove.StartCalibrated(data, out var glove);
            // CROSS is the same path type that the capture at 436 follows, so the recorded samples
            // match what the dropdown names.
            App.One<DropdownField>(App.One<JoystickPathDropdown>()).value = "CROSS";
            // The thumb on the stick, two sensors following the stick.
            static float[] Stick(Vector2 axes) =>
                Enumerable.Range(0, FakeGlove.SensorCount).Select(i => i == 0 ? 500 + 400 * axes.x : i == 1 ? 500 + 400 * axes.y : i == 10 ? 900f : 100f).ToArray();
            // Holds the stick capacitances for 3 frames and reads the JOYSTICK_AXES axes. For (1,
            // 0), sensor 0 is 900, sensor 1 is 500 and sensor 10 is 900.
            Vector2 Axes(float x, float y) => glove.Frame(Stick(new Vector2(x, y))).Controller.GetButtonState(JOYSTICK_AXES).Axes;

            Bind(app, glove, IDLE, Idle);
            // The joystick capture runs for 120 frames instead of the 30 set by StartCalibrated,
            // which spreads the samples along the CROSS path.
            MLModelManager.PoseCaptureFrames = 120;
            // Each progress value is mapped to a point on the CROSS path, then to capacitances by
            // Stick.
            Bind(app, glove, JOYSTICK_AXES, progress => Stick(JoystickTargetPath.GetAxes(JoystickTargetPath.Type.CROSS, progress)));

            var right = Axes(1, 0);
            Assert.InRange(right.x, 0.8f, 1f);
            Assert.InRange(right.y, -0.2f, 0.2f);
            // For (0, -0.6), sensor 1 is 500 - 240 = 260, and the asserted y is near -0.6.
            var down = Axes(0, -0.6f);
            Assert.InRange(down.y, -0.8f, -0.4f);
            // x = 0.02 moves sensor 0 only to 508, which falls inside the default deadzone and
            // gives zero.
            Assert.Equal(Vector2.zero, Axes(0.02f, 0));
            // Idle puts sensor 10 at 100 rather than 900 (the thumb is off the stick), and the
            // axes are zero.
            Assert.Equal(Vector2.zero, glove.Frame(Idle).Controller.GetButtonState(JOYSTICK_AXES).Axes);

            var config = glove.Pose(JOYSTICK_AXES);
            App.One<Toggle>(App.One<JoystickDpadToggle>(config)).value = true;
            // With the dpad on, (0.7, 0.2) snaps to a unit direction, (1, 0).
            Assert.Equal(new Vector2(1, 0), Axes(0.7f, 0.2f));
            App.One<Slider>(App.One<DeadzoneSlider>(config)).value = 0.8f;
            // A deadzone of 0.8 swallows the same input, while the full (0, -1) still passes at
            // 451.
            Assert.Equal(Vector2.zero, Axes(0.7f, 0.2f));
            Assert.Equal(new Vector2(0, -1), Axes(0, -1));
        }

        [Fact] public void UnbindAndEachResetSectionForgetOnlyTheirModels() => Isolated.Run(typeof(ModelTests), nameof(UnbindAndResetBody), App.NewDataFolder());
        public static void UnbindAndResetBody(string data)
        {
            using var app = FakeGlove.StartCalibrated(data, out var glove);
            Bind(app, glove, IDLE, Idle);
            Bind(app, glove, GRIP, Grip);
            // The GRIP panel's one button with the "danger" class unbinds the pose; Single throws
            // if there is not exactly one.
            App.Click(App.All<UiButton>(glove.Pose(GRIP), b => b.ClassListContains("danger")).Single());
            Assert.Equal(PoseCaptureStatus.UNCAPTURED, State(glove, GRIP).State);
            Assert.Equal(new[] { IDLE }, Pressed(glove, Grip));

            Bind(app, glove, GRIP, Grip);
            // A captured Basic animation lets each reset section be told apart by what it leaves
            // behind.
            CaptureBasic(app, glove);
            App.Click(Screens.Button("Reset Bindings", Screens.Settings));
            // Reset Bindings clears both poses but, as 468 and 469 show, keeps the animation and
            // its bone transforms.
            Assert.Equal((PoseCaptureStatus.UNCAPTURED, PoseCaptureStatus.UNCAPTURED), (State(glove, GRIP).State, State(glove, IDLE).State));
            Assert.Equal(PoseCaptureStatus.CAPTURED, Animation(glove).State);
            Assert.True(glove.Frame(Idle).BoneTransforms.IsDefined);

            Bind(app, glove, GRIP, Grip);
            App.Click(Screens.Button("Reset Animation", Screens.Settings));
            // Reset Animation drops Basic and its bones but keeps the GRIP bound just before.
            Assert.Equal(PoseCaptureStatus.UNCAPTURED, Animation(glove).State);
            Assert.False(glove.Frame(Idle).BoneTransforms.IsDefined);
            Assert.Equal(PoseCaptureStatus.CAPTURED, State(glove, GRIP).State);

            App.Click(Screens.Button("Reset All", Screens.Settings));
            // Reset All leaves the model library with no models and GRIP uncaptured.
            Assert.Empty(MLModelDLL.GetModelList());
            Assert.Equal(PoseCaptureStatus.UNCAPTURED, State(glove, GRIP).State);
        }

        [Fact]
        public void SavedModelLoadsIntoAFreshStart()
        {
            var data = App.NewDataFolder();
            // Both bodies share one data folder, which makes the second a restart of the first.
            Isolated.Run(typeof(ModelTests), nameof(SaveBody), data);
            Isolated.Run(typeof(ModelTests), nameof(LoadBody), data);
        }

        public static void SaveBody(string data)
        {
            using var app = FakeGlove.StartCalibrated(data, out var glove);
            var save = Screens.Button("Save", App.One<ScreenHeader>());
            // Save stays disabled until poses are bound.
            Assert.False(save.enabledSelf);
            Bind(app, glove, IDLE, Idle);
            Bind(app, glove, GRIP, Grip);
            Assert.True(save.enabledSelf);
            App.Click(save);
            // Saving writes BINDING_DATA.dat into the data folder.
            Assert.True(File.Exists(Path.Combine(data, "BINDING_DATA.dat")));
        }

        public static void LoadBody(string data)
        {
            // No first-run windows are accepted and no calibration runs here. The glove paired in
            // SaveBody reconnects once it advertises.
            using var app = App.Start(data, ProductNames.XR_GAME);
            var glove = FakeGlove.Reconnect(app);
            app.Until(() => App.All<SelectedPose>().Count > 0, what: "bind mode");
            // Nothing is loaded by itself at start: GRIP is uncaptured and the grip capacitances
            // give IDLE.
            Assert.Equal(PoseCaptureStatus.UNCAPTURED, State(glove, GRIP).State);
            Assert.Equal(new[] { IDLE }, Pressed(glove, Grip));

            App.Click(Screens.Button("Load", App.One<ScreenHeader>()));
            // Load restores the saved GRIP binding, and the grip capacitances press it again.
            Assert.Equal(PoseCaptureStatus.CAPTURED, State(glove, GRIP).State);
            Assert.Equal(new[] { GRIP }, Pressed(glove, Grip));
        }

        [Fact] public void AnimationCaptureDrivesBonesAndCancelStopsIt() => Isolated.Run(typeof(ModelTests), nameof(AnimationBody), App.NewDataFolder());
        public static void AnimationBody(string data)
        {
            using var app = FakeGlove.StartCalibrated(data, out var glove);
            // Opened once calibrated, as no animation is captured yet.
            app.Until(() => ArticulationProfileWindow.WindowOpenStatus[Handedness.LEFT].Value, what: "window open");
            // Before any animation is captured, frames carry no bone transforms.
            Assert.False(glove.Frame(Idle).BoneTransforms.IsDefined);

            App.Click(Screens.Button("Start Capture", Window));
            var capturing = glove.Frame(FakeGlove.Caps(0), 10);
            Assert.Equal(PoseCaptureStatus.CAPTURING, Animation(glove).State);
            // While capturing, bones are produced and controller output is disabled.
            Assert.True(capturing.BoneTransforms.IsDefined && capturing.Controller.IsControllerOutputDisabled);
            // The Start Capture button reads "Capturing" during a capture, and clicking it cancels
            // back to UNCAPTURED.
            App.Click(Screens.Button("Capturing", Window));
            Assert.Equal(PoseCaptureStatus.UNCAPTURED, Animation(glove).State);
            Assert.False(glove.Frame(Idle).BoneTransforms.IsDefined);

            CaptureBasic(app, glove);
            // One more frame lets the window react to the finished capture before it is checked.
            app.Frames(1);
            Assert.False(ArticulationProfileWindow.WindowOpenStatus[Handedness.LEFT].Value);
            Assert.False(App.IsShown(Window));
            var quarter = glove.Frame(FakeGlove.Caps(250));
            Assert.True(quarter.BoneTransforms.IsDefined);
            // The capture rose linearly from 0 to 1000, so 250 bends the index to about a quarter
            // and 750 bends the pinky to about three quarters.
            Assert.InRange(quarter.Sliders.IndexBend1, 0.15f, 0.35f);
            Assert.InRange(glove.Frame(FakeGlove.Caps(750)).Sliders.PinkyBend2, 0.65f, 0.85f);
            // Once the capture is over, controller output is enabled again.
            Assert.False(glove.Frame(Idle).Controller.IsControllerOutputDisabled);
        }

        [Fact] public void BarChartMarksTheSelectedSensorsOfAPressedScalarButton() => Isolated.Run(typeof(ModelTests), nameof(BarChartBody), App.NewDataFolder());
        public static void BarChartBody(string data)
        {
            using var app = FakeGlove.StartCalibrated(data, out var glove, ProductNames.XR_GAME + " Internal");
            Bind(app, glove, IDLE, Idle);
            Bind(app, glove, GRIP, Grip);
            var chart = App.All<CapacitancesBarChart>().First();
            VisualElement[] Bars(string kind) =>
                App.All<VisualElement>(App.All<VisualElement>(chart, e => e.ClassListContains(kind)).Single(), e => e.ClassListContains("bar")).ToArray();
            // The indexes of the processed bars painted in Colors.Secondary.
            int[] Marked() => Bars("processed-bars").Select((bar, i) => (bar, i)).Where(x => x.bar.style.backgroundColor.value == Colors.Secondary).Select(x => x.i).ToArray();

            glove.Hold(Grip);
            Assert.Equal(FakeGlove.SensorCount, Bars("raw-bars").Length);
            // Raw bars, one per sensor, stay white whatever is pressed.
            Assert.All(Bars("raw-bars"), bar => Assert.Equal(new Color(1, 1, 1), bar.style.backgroundColor.value));
            // While GRIP is pressed, the bars of its sensors 0 to 4 are the marked ones.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Marked());
            glove.Hold(Idle);
            Assert.Empty(Marked());
        }
    }
}
