/*
 * Turns each glove's processed sensor frames into DataFrames, each pairing a predicted controller
 * state with bone rotations, and collects pose and finger-animation training data for MLModelDLL.
 * Each glove map from CalibrationManager is republished in GloveDataFrames, with every stream
 * mapped through ToDataFrame and shared. An internal subscription keeps those streams running, so
 * captures advance with each frame. Per-glove state in _gloves holds at most one pose capture, one
 * animation capture and one preview; UI events start or end them, and ToDataFrame advances them.
 * When captures progress, finish or are cancelled, and when models change, the full capture states
 * are rebuilt from the model list and published to PoseState and ArticulationState.
 * SelectedFeatures is refreshed whenever a model is learned, forgotten, reset or loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// Turns each glove's processed sensor frames into DataFrames: the controller the hand's poses
    /// press and the bones its finger animation moves. Captures poses and finger animations for the
    /// model, and publishes their states in PoseState and ArticulationState.
    /// </summary>
    public class MLModelManager : MonoBehaviour
    {
        /// <summary>
        /// The normalised frames a pose capture takes (two seconds of a glove's frames).
        /// </summary>
        public static int PoseCaptureFrames = 2 * 60;

        /// <summary>
        /// The normalised frames a finger animation capture, and a preview, take.
        /// </summary>
        public static int AnimationCaptureFrames = 4 * 60;

        /// <summary>
        /// The frames a button is held for its HeldProgress to reach 100.
        /// </summary>
        public static int HeldFramesForFullProgress = 60;

        /// <summary>
        /// Each glove's DataFrames, from CalibrationManager.GloveSensorDataProcessed.
        /// </summary>
        public static readonly ReplaySubject<Dictionary<ProfileGlove, Observable<DataFrame>>> GloveDataFrames = new(1);

        /// <summary>
        /// Each hand's selected features, renewed whenever its model changes.
        /// </summary>
        public static readonly Dictionary<Handedness, BehaviorSubject<MLModelDLL.SelectedFeatures>> SelectedFeatures = new()
        {
            { Handedness.LEFT, new BehaviorSubject<MLModelDLL.SelectedFeatures>(MLModelDLL.GetSelectedFeatures(Handedness.LEFT)) },
            { Handedness.RIGHT, new BehaviorSubject<MLModelDLL.SelectedFeatures>(MLModelDLL.GetSelectedFeatures(Handedness.RIGHT)) }
        };

        /// <summary>
        /// Holds every ControllerButton value in Enum.GetValues order, which is sorted by value.
        /// Pose states list the buttons in this order, and PredictController rebuilds every
        /// button's state on each frame.
        /// </summary>
        private static readonly ControllerButton[] Buttons = Enum.GetValues(typeof(ControllerButton)).Cast<ControllerButton>().ToArray();
        /// <summary>
        /// Fixes the target layout of an animation model: four floats (x, y, z, w) per bone, in
        /// this order. AdvanceAnimationCapture writes that layout and PredictBones reads it back by
        /// the same index.
        /// </summary>
        private static readonly Bone[] Bones = Enum.GetValues(typeof(Bone)).Cast<Bone>().ToArray();
        /// <summary>
        /// Built once per button and looked up for each published pose state instead of being
        /// recreated.
        /// </summary>
        private static readonly Dictionary<ControllerButton, ControllerButtonDisplayData> DisplayData =
            Buttons.ToDictionary(button => button, button => new ControllerButtonDisplayData(button));

        /// <summary>
        /// Button and Path are used only by pose captures, and Animation only by animation
        /// captures. Targets gains one entry per frame for joystick poses and animations, and stays
        /// empty for gesture poses.
        /// </summary>
        private class Capture
        {
            public ModelId Model;
            public int FrameCount;
            public ProfileGloveButton Button;
            public AnimationKey Animation;
            public JoystickTargetPath.Type Path;
            public readonly List<float[]> Frames = new();
            public readonly List<float[]> Targets = new();

            /// <summary>
            /// Read after a frame is added, so 30 of 120 frames gives 25, and the last PROGRESS
            /// event of a 120-frame capture reports about 99.2.
            /// </summary>
            public float Progress => Frames.Count * 100f / FrameCount;

            /// <summary>
            /// Where the frame being added stands in the capture, 0..1.
            /// </summary>
            public float NextPoint => PointOf(Frames.Count, FrameCount);
        }

        /// <summary>
        /// Where a frame stands in a run of frameCount frames, 0..1.
        /// </summary>
        private static float PointOf(int frame, int frameCount) => frameCount > 1 ? (float)frame / (frameCount - 1) : 1;

        /// <summary>
        /// A pose capture can run alongside an animation capture or a preview. A preview never runs
        /// during an animation capture, because starting a capture clears it and PlayAnimation
        /// refuses to start one.
        /// </summary>
        private class GloveModelState
        {
            public Capture PoseCapture;
            public Capture AnimationCapture;
            /// <summary>
            /// Null when no preview plays; PreviewFrame is the next frame of the preview to show.
            /// </summary>
            public string PreviewLabel;
            public int PreviewFrame;
            /// <summary>
            /// Counts the consecutive frames each button has been pressed, and carries that count
            /// from one frame to the next for HeldProgress.
            /// </summary>
            public readonly Dictionary<ControllerButton, int> HeldFrames = new();
        }

        /// <summary>
        /// Entries are added in OnGloves and never removed here. A glove that leaves a later map
        /// keeps its state and its place in the published states.
        /// </summary>
        private readonly Dictionary<ProfileGlove, GloveModelState> _gloves = new();
        /// <summary>
        /// Replaced on each OnEnable, because OnDisable disposes the previous one.
        /// </summary>
        private CompositeDisposable _subscriptions = new();

        private void OnEnable()
        {
            // Each glove map from CalibrationManager goes through OnGloves, which republishes it
            // as DataFrame streams.
            _subscriptions = new CompositeDisposable
            {
                CalibrationManager.GloveSensorDataProcessed.Subscribe(OnGloves),
                // Frames are made (and captures advance) even while nothing else listens.
                GloveDataFrames.MergeGloveEmissions().Subscribe()
            };
            foreach (var (handedness, isOpen) in ArticulationProfileWindow.WindowOpenStatus)
            {
                // Each false value of a hand's window flag stops the previews of that hand's
                // gloves.
                _subscriptions.Add(isOpen.Where(open => !open).Subscribe(_ => StopPreviews(handedness)));
            }

            SelectedPose.CapturePose += StartPoseCapture;
            SelectedPose.UnbindPose += UnbindPose;
            ArticulationProfileWindow.StartCapture += StartAnimationCapture;
            ArticulationProfileWindow.CancelCapture += CancelAnimationCapture;
            ArticulationProfileWindow.PlayAnimation += PlayAnimation;
            ArticulationProfileWindow.AnimationSelected += SelectAnimation;
            ArticulationProfileWindow.CancelAllCalibrations += CancelAllCaptures;
            SettingsPanel.ResetModel += ResetModel;
            ScreenHeader.SaveModel += SaveModel;
            ScreenHeader.LoadModel += LoadModel;
            // The dropdown's choice goes straight into PoseState.BaseJoystickPath, which
            // StartPoseCapture reads when a pose capture begins.
            JoystickPathDropdown.OnUserChangedJoystickPath += PoseState.BaseJoystickPath.OnNext;
        }

        private void OnDisable()
        {
            SelectedPose.CapturePose -= StartPoseCapture;
            SelectedPose.UnbindPose -= UnbindPose;
            ArticulationProfileWindow.StartCapture -= StartAnimationCapture;
            ArticulationProfileWindow.CancelCapture -= CancelAnimationCapture;
            ArticulationProfileWindow.PlayAnimation -= PlayAnimation;
            ArticulationProfileWindow.AnimationSelected -= SelectAnimation;
            ArticulationProfileWindow.CancelAllCalibrations -= CancelAllCaptures;
            SettingsPanel.ResetModel -= ResetModel;
            ScreenHeader.SaveModel -= SaveModel;
            ScreenHeader.LoadModel -= LoadModel;
            JoystickPathDropdown.OnUserChangedJoystickPath -= PoseState.BaseJoystickPath.OnNext;
            _subscriptions.Dispose();
            // With no glove streams left, every MergeGloveEmissions and GetGloveStream subscriber
            // switches to an empty map and goes silent.
            GloveDataFrames.OnNext(new Dictionary<ProfileGlove, Observable<DataFrame>>());
        }

        private void OnGloves(Dictionary<ProfileGlove, Observable<GloveSensorDataProcessed>> gloves)
        {
            // A glove seen for the first time gets its states before its frames are published.
            foreach (var glove in gloves.Keys.Where(glove => !_gloves.ContainsKey(glove)))
            {
                // ToDataFrame indexes _gloves directly, so without this entry the glove's first
                // frame would throw.
                _gloves[glove] = new GloveModelState();
                // The GLOVE_ADDED states go out before any frame, so listeners get the new glove's
                // buttons and animations at once.
                PublishPoseStates(new PoseEvent(CaptureEventType.GLOVE_ADDED, glove));
                PublishArticulationStates(new ArticulationEvent(CaptureEventType.GLOVE_ADDED, glove, null));
            }

            // Share runs each glove's ToDataFrame once per sensor frame, however many subscribers
            // there are. Captures therefore advance one step per frame, not once per subscriber.
            GloveDataFrames.OnNext(gloves.ToDictionary(
                entry => entry.Key,
                entry => entry.Value.Select(ToDataFrame).Share()));
        }

        /// <summary>
        /// Picks the bones in order of precedence: an animation capture first, then a preview, then
        /// the model's prediction. Any pose capture advances alongside, and the controller is
        /// predicted on every frame, even during captures, so held counts keep running.
        /// </summary>
        private DataFrame ToDataFrame(GloveSensorDataProcessed sensorData)
        {
            var glove = sensorData.ProfileGlove;
            var state = _gloves[glove];
            // This array is stored by reference in a capture's Frames.
            var frame = sensorData.Capacitances;

            BoneTransforms bones;
            if (state.AnimationCapture != null)
            {
                bones = AdvanceAnimationCapture(glove, state, frame);
            }
            else if (state.PreviewLabel != null)
            {
                bones = AdvancePreview(glove, state);
            }
            else
            {
                bones = PredictBones(glove.Handedness, frame);
            }

            if (state.PoseCapture != null)
            {
                AdvancePoseCapture(glove, state, frame);
            }

            return new DataFrame(sensorData, PredictController(glove, state, frame), bones);
        }

        // -------- Poses --------

        private static ModelId.Type ModelTypeOf(ControllerButton button) =>
            button == ControllerButton.JOYSTICK_AXES ? ModelId.Type.JOYSTICK : ModelId.Type.GESTURE;

        /// <summary>
        /// The label is the button's enum name, which PredictController parses back with
        /// Enum.TryParse to find the predicted button.
        /// </summary>
        private static ModelId PoseModel(Handedness handedness, ControllerButton button) =>
            new(handedness, ModelTypeOf(button), button.ToString());

        private void StartPoseCapture(ProfileGloveButton button)
        {
            Debug.Log($"Capturing pose {button}");
            // Replaces any pose capture already running on the glove, without a CANCELLED event.
            // The glove must already be in _gloves, or the indexer throws. The joystick path is
            // read only here, so changing it mid-capture has no effect.
            _gloves[button.Glove].PoseCapture = new Capture
            {
                Model = PoseModel(button.Glove.Handedness, button.Button),
                FrameCount = PoseCaptureFrames,
                Button = button,
                Path = PoseState.BaseJoystickPath.Value
            };
            PublishPoseStates(new PoseEvent(CaptureEventType.START_CAPTURING, button));
        }

        private void AdvancePoseCapture(ProfileGlove glove, GloveModelState state, float[] frame)
        {
            var capture = state.PoseCapture;
            if (capture.Model.ModelType == ModelId.Type.JOYSTICK)
            {
                // The joystick's target follows the chosen path over the capture.
                var axes = JoystickTargetPath.GetAxes(capture.Path, capture.NextPoint);
                // NextPoint is read before the frame is added, so with 120 frames, frame 0 targets
                // point 0 and frame 119 targets point 1. On CIRCLE, frame 12 sits at 12/119 ≈ 0.10
                // and targets (0, ≈0.50).
                capture.Targets.Add(new[] { axes.x, axes.y });
            }
            capture.Frames.Add(frame);

            // Frames before the last only report progress; the frame that fills the capture
            // triggers learning.
            if (capture.Frames.Count < capture.FrameCount)
            {
                PublishPoseStates(new PoseEvent(CaptureEventType.PROGRESS, capture.Button));
                return;
            }

            // Cleared before the states are published, so this button's state comes from the model
            // list rather than the capture. Gesture poses learn from frames alone; joysticks learn
            // from frames paired with their target axes.
            state.PoseCapture = null;
            MLModelDLL.Learn(capture.Model, capture.Frames, capture.Model.ModelType == ModelId.Type.JOYSTICK ? capture.Targets : null);
            Debug.Log($"Captured pose {capture.Button}");
            UpdateSelectedFeatures(glove.Handedness);
            PublishPoseStates(new PoseEvent(CaptureEventType.CAPTURED, capture.Button));
        }

        private void UnbindPose(ProfileGloveButton button)
        {
            Debug.Log($"Unbinding pose {button}");
            // Only the model is forgotten; a capture of the same button that is running keeps
            // going.
            MLModelDLL.Forget(PoseModel(button.Glove.Handedness, button.Button));
            UpdateSelectedFeatures(button.Glove.Handedness);
            PublishPoseStates(new PoseEvent(CaptureEventType.REMOVED, button));
        }

        /// <summary>
        /// Builds every button's state from one pose prediction. The label picks the pressed
        /// buttons, per-pose scalars feed the scalar buttons, and joystick axes apply only while
        /// JOYSTICK_AXES is pressed.
        /// </summary>
        private ControllerInputState PredictController(ProfileGlove glove, GloveModelState state, float[] frame)
        {
            var handedness = glove.Handedness;
            var flags = FeatureFlagsManager.Flags.Value;
            var excluded = new List<string>();
            if (!flags.Pinch) excluded.Add(ControllerButton.PINCH.ToString());
            if (!flags.PinkyTouch) excluded.Add(ControllerButton.PINKY_TOUCH.ToString());

            var prediction = MLModelDLL.PredictPose(handedness, frame, excluded);
            // A label that is not a ControllerButton name, null included, falls back to IDLE.
            var pose = Enum.TryParse(prediction.Label, out ControllerButton predicted) ? predicted : ControllerButton.IDLE;
            var pressed = ControllerInputState.PressedButtons(pose);
            var scalars = ScalarsOf(prediction);

            var buttonStates = new Dictionary<ControllerButton, ControllerInputState.ButtonState>();
            foreach (var button in Buttons)
            {
                var isPressed = pressed.Contains(button);
                // Drops to 0 on the first frame the button is not pressed. With 60 frames for full
                // progress, 30 held frames give 50, and 90 are capped at 100.
                var heldFrames = isPressed ? state.HeldFrames.GetValueOrDefault(button) + 1 : 0;
                state.HeldFrames[button] = heldFrames;

                // Scalar buttons get a sensitivity-adjusted value, starting from 0 when no pose
                // that presses them has a scalar. Other buttons are 1 when pressed and 0 when not.
                var scalar = ControllerInputState.ScalarButtons.Contains(button)
                    ? ModelPostProcessing.ApplyScalarSensitivity(button, handedness, scalars.GetValueOrDefault(button))
                    : isPressed ? 1 : 0;
                var axes = button == ControllerButton.JOYSTICK_AXES && isPressed
                    ? ModelPostProcessing.ApplyJoystick(handedness, prediction.Axes)
                    : Vector2.zero;
                buttonStates[button] = new ControllerInputState.ButtonState(isPressed, scalar, axes,
                    Mathf.Min(100f, heldFrames * 100f / HeldFramesForFullProgress));
            }

            // Output is held back while the hand's articulation window is open (it opens itself for
            // an animation capture): the fingers go through the animations there, not the poses.
            return new ControllerInputState(buttonStates,
                ArticulationProfileWindow.WindowOpenStatus.TryGetValue(handedness, out var isWindowOpen) && isWindowOpen.Value);
        }

        /// <summary>
        /// For each button, how far the hand has gone towards the furthest reached pose that
        /// presses it; a button that no pose presses is left out.
        /// </summary>
        private static Dictionary<ControllerButton, float> ScalarsOf(MLModelDLL.Prediction prediction)
        {
            var scalars = new Dictionary<ControllerButton, float>();
            foreach (var (label, value) in prediction.Scalars)
            {
                // Scalars of labels that are not ControllerButton names are dropped.
                if (!Enum.TryParse(label, out ControllerButton pose))
                {
                    continue;
                }
                foreach (var button in ControllerInputState.PressedButtons(pose))
                {
                    // Keeps the highest scalar among poses that press the same button, so 0.3 and
                    // 0.7 give 0.7. Because the start is 0, a button's value never falls below 0
                    // here.
                    scalars[button] = Mathf.Max(scalars.GetValueOrDefault(button), value);
                }
            }
            return scalars;
        }

        // -------- Finger animations --------

        private static ModelId AnimationModel(Handedness handedness, string label) =>
            new(handedness, ModelId.Type.ARTICULATION_BENDS, label);

        /// <summary>
        /// Any preview stops, and any animation capture already running on the glove is replaced
        /// without a CANCELLED event. The glove must already be in _gloves.
        /// </summary>
        private void StartAnimationCapture(ProfileGloveCapturable<AnimationKey> capturable)
        {
            var state = _gloves[capturable.Glove];
            var handedness = capturable.Glove.Handedness;
            // With this flag set, every animation model of the hand, not only this label's, is
            // forgotten before the capture starts.
            if (FeatureFlagsManager.Flags.Value.ResetArticulationsOnCapture)
            {
                foreach (var label in ReferenceAnimations.Labels)
                {
                    MLModelDLL.Forget(AnimationModel(handedness, label));
                }
                UpdateSelectedFeatures(handedness);
            }
            Debug.Log($"Capturing animation {capturable}");
            state.PreviewLabel = null;
            state.AnimationCapture = new Capture
            {
                Model = AnimationModel(handedness, capturable.Id.Label),
                FrameCount = AnimationCaptureFrames,
                Animation = capturable.Id
            };
            PublishArticulationStates(new ArticulationEvent(CaptureEventType.START_CAPTURING, capturable.Glove, capturable.Id));
        }

        /// <summary>
        /// The frame is shown the reference animation's pose at this point of the capture, and the
        /// model learns the pair.
        /// </summary>
        private BoneTransforms AdvanceAnimationCapture(ProfileGlove glove, GloveModelState state, float[] frame)
        {
            var capture = state.AnimationCapture;
            var reference = ReferenceAnimations.Sample(capture.Animation.Label, glove.Handedness, capture.NextPoint);
            // Each target flattens every bone's reference rotation as x, y, z, w in Bones order,
            // giving Bones.Length × 4 floats per frame.
            capture.Targets.Add(Bones.SelectMany(bone => new[] { reference[bone].x, reference[bone].y, reference[bone].z, reference[bone].w }).ToArray());
            capture.Frames.Add(frame);

            if (capture.Frames.Count < capture.FrameCount)
            {
                PublishArticulationStates(new ArticulationEvent(CaptureEventType.PROGRESS, glove, capture.Animation));
            }
            else
            {
                state.AnimationCapture = null;
                // Learns the frame/target pairs under this hand and label. The reference is still
                // returned for this last frame.
                MLModelDLL.Learn(capture.Model, capture.Frames, capture.Targets);
                Debug.Log($"Captured animation {capture.Animation} for {glove}");
                UpdateSelectedFeatures(glove.Handedness);
                PublishArticulationStates(new ArticulationEvent(CaptureEventType.CAPTURED, glove, capture.Animation));
            }
            return ToBoneTransforms(reference);
        }

        private BoneTransforms AdvancePreview(ProfileGlove glove, GloveModelState state)
        {
            // In a 240-frame preview, frame n samples point n/239: frame 0 shows the start and
            // frame 239 the end. After that the preview ends rather than looping, and prediction
            // takes over again.
            var reference = ReferenceAnimations.Sample(state.PreviewLabel, glove.Handedness, PointOf(state.PreviewFrame, AnimationCaptureFrames));
            if (++state.PreviewFrame >= AnimationCaptureFrames)
            {
                state.PreviewLabel = null;
            }
            return ToBoneTransforms(reference);
        }

        /// <summary>
        /// The rotations of every captured animation of the hand, composed in label order;
        /// undefined while none is captured.
        /// </summary>
        private static BoneTransforms PredictBones(Handedness handedness, float[] frame)
        {
            Dictionary<Bone, Quaternion> rotations = null;
            foreach (var label in ReferenceAnimations.Labels)
            {
                var predicted = MLModelDLL.PredictTargets(AnimationModel(handedness, label), frame);
                if (predicted == null)
                {
                    continue;
                }
                // Every bone starts at identity once the first label's model returns targets.
                rotations ??= Bones.ToDictionary(bone => bone, _ => Quaternion.identity);
                for (var i = 0; i < Bones.Length; i++)
                {
                    // Reads the bone's four floats at offset i × 4, the layout
                    // AdvanceAnimationCapture writes.
                    var rotation = Normalized(predicted[i * 4], predicted[i * 4 + 1], predicted[i * 4 + 2], predicted[i * 4 + 3]);
                    // Each label's rotation goes on the left of those so far, so with labels A
                    // then B, a bone ends as B × A.
                    rotations[Bones[i]] = rotation * rotations[Bones[i]];
                }
            }
            return rotations == null ? BoneTransforms.Undefined : ToBoneTransforms(rotations);
        }

        private static Quaternion Normalized(float x, float y, float z, float w)
        {
            var length = MathF.Sqrt(x * x + y * y + z * z + w * w);
            // A zero-length prediction becomes identity instead of dividing by zero; (0, 0, 0, 2),
            // for example, scales to (0, 0, 0, 1).
            return length == 0 ? Quaternion.identity : new Quaternion(x / length, y / length, z / length, w / length);
        }

        private static BoneTransforms ToBoneTransforms(Dictionary<Bone, Quaternion> rotations) =>
            new(rotations.ToDictionary(entry => entry.Key, entry => new BoneTransform(entry.Value)));

        private void CancelAnimationCapture(ProfileGloveCapturable<AnimationKey> capturable)
        {
            // A cancel for any animation other than the one capturing, or for an unknown glove,
            // does nothing.
            if (_gloves.TryGetValue(capturable.Glove, out var state) && state.AnimationCapture?.Animation == capturable.Id)
            {
                Debug.Log($"Cancelled animation capture {capturable}");
                state.AnimationCapture = null;
                PublishArticulationStates(new ArticulationEvent(CaptureEventType.CANCELLED, capturable.Glove, capturable.Id));
            }
        }

        /// <summary>
        /// Ends every capture and preview running on the glove.
        /// </summary>
        private void CancelAllCaptures(ProfileGlove glove)
        {
            if (!_gloves.TryGetValue(glove, out var state))
            {
                return;
            }
            // The preview stops without an event; only cancelled captures publish CANCELLED.
            state.PreviewLabel = null;
            if (state.AnimationCapture != null)
            {
                var animation = state.AnimationCapture.Animation;
                state.AnimationCapture = null;
                PublishArticulationStates(new ArticulationEvent(CaptureEventType.CANCELLED, glove, animation));
            }
            if (state.PoseCapture != null)
            {
                var button = state.PoseCapture.Button;
                state.PoseCapture = null;
                PublishPoseStates(new PoseEvent(CaptureEventType.CANCELLED, button));
            }
        }

        private void PlayAnimation(ProfileGloveCapturable<AnimationKey> capturable)
        {
            // A preview cannot start during an animation capture or for a label without a
            // reference animation. Playing the label that is already previewing restarts it at
            // frame 0.
            if (_gloves.TryGetValue(capturable.Glove, out var state) && state.AnimationCapture == null && ReferenceAnimations.Has(capturable.Id.Label))
            {
                state.PreviewLabel = capturable.Id.Label;
                state.PreviewFrame = 0;
            }
        }

        /// <summary>
        /// Choosing another animation stops the preview of the last one.
        /// </summary>
        private void SelectAnimation(ProfileGloveCapturable<AnimationKey> capturable)
        {
            // Reselecting the animation that is previewing leaves it playing.
            if (_gloves.TryGetValue(capturable.Glove, out var state) && state.PreviewLabel != capturable.Id.Label)
            {
                state.PreviewLabel = null;
            }
        }

        /// <summary>
        /// Closing the hand's articulation window ends the previews of its gloves.
        /// </summary>
        private void StopPreviews(Handedness handedness)
        {
            // Matches on hand only, so every known glove of that hand stops its preview.
            foreach (var (glove, state) in _gloves.Where(x => x.Key.Handedness == handedness))
            {
                state.PreviewLabel = null;
            }
        }

        // -------- The whole model --------

        private void ResetModel(params ModelId.Type[] targetTypes)
        {
            Debug.Log($"Resetting models [{string.Join(",", targetTypes)}]");
            MLModelDLL.Reset(targetTypes);
            foreach (var state in _gloves.Values)
            {
                // An empty targetTypes counts as every type. Pose captures are dropped only when
                // their model type is reset, and animation captures only when ARTICULATION_BENDS
                // is.
                if (state.PoseCapture != null && (targetTypes.Length == 0 || targetTypes.Contains(state.PoseCapture.Model.ModelType)))
                {
                    state.PoseCapture = null;
                }
                if (state.AnimationCapture != null && (targetTypes.Length == 0 || targetTypes.Contains(ModelId.Type.ARTICULATION_BENDS)))
                {
                    state.AnimationCapture = null;
                }
            }
            // Dropped captures send no CANCELLED; this single REMOVED event carries the change.
            PublishModelChange(CaptureEventType.REMOVED);
        }

        private void SaveModel(string path)
        {
            MLModelDLL.Save(path);
            Debug.Log($"Saved model to {path}");
        }

        private void LoadModel(string path)
        {
            MLModelDLL.Load(path);
            Debug.Log($"Loaded model from {path}");
            // Running captures continue after a load, and both hands' features and states are
            // refreshed from the loaded models.
            PublishModelChange(CaptureEventType.LOADED);
        }

        private void PublishModelChange(CaptureEventType type)
        {
            // Both hands are refreshed, since the whole model changed; the events carry no glove.
            foreach (var handedness in SelectedFeatures.Keys)
            {
                UpdateSelectedFeatures(handedness);
            }
            PublishPoseStates(new PoseEvent(type));
            PublishArticulationStates(new ArticulationEvent(type));
        }

        private static void UpdateSelectedFeatures(Handedness handedness)
        {
            // Only LEFT and RIGHT have subjects, so UNKNOWN is skipped.
            if (SelectedFeatures.TryGetValue(handedness, out var selectedFeatures))
            {
                selectedFeatures.OnNext(MLModelDLL.GetSelectedFeatures(handedness));
            }
        }

        // -------- States --------

        private void PublishPoseStates(PoseEvent poseEvent)
        {
            // Read once per publish, so every glove and button is checked against the same list;
            // during a pose capture this rebuild runs on every frame.
            var models = MLModelDLL.GetModelList();
            PoseState.Publish(new GloveCaptureStates<PoseControllerButton>(_gloves.ToDictionary(
                entry => entry.Key,
                entry => (IReadOnlyList<PoseControllerButton>)Buttons.Select(button =>
                {
                    var capture = entry.Value.PoseCapture;
                    var display = DisplayData[button];
                    // The capturing button reports its progress. Other buttons count as CAPTURED
                    // when the hand has a model for them, so gloves of the same hand show the same
                    // captured poses.
                    if (capture?.Button.Button == button)
                    {
                        return new PoseControllerButton(display, PoseCaptureStatus.CAPTURING, capture.Progress);
                    }
                    var isCaptured = models.Contains(PoseModel(entry.Key.Handedness, button));
                    return new PoseControllerButton(display, isCaptured ? PoseCaptureStatus.CAPTURED : PoseCaptureStatus.UNCAPTURED, 0);
                }).ToList())), poseEvent);
        }

        private void PublishArticulationStates(ArticulationEvent articulationEvent)
        {
            var models = MLModelDLL.GetModelList();
            // Builds one state per reference animation label for each glove, in Labels order.
            // Models are keyed by hand, so gloves of the same hand share their captured
            // animations.
            ArticulationState.Publish(new GloveCaptureStates<CapturableState<AnimationKey>>(_gloves.ToDictionary(
                entry => entry.Key,
                entry => (IReadOnlyList<CapturableState<AnimationKey>>)ReferenceAnimations.Labels.Select(label =>
                {
                    var key = new AnimationKey(entry.Key.Handedness, label);
                    var capture = entry.Value.AnimationCapture;
                    // Only the label being captured on this glove reports CAPTURING with its
                    // progress.
                    if (capture?.Animation == key)
                    {
                        return new CapturableState<AnimationKey> { Id = key, State = PoseCaptureStatus.CAPTURING, CaptureProgress = capture.Progress };
                    }
                    var isCaptured = models.Contains(AnimationModel(entry.Key.Handedness, label));
                    return new CapturableState<AnimationKey> { Id = key, State = isCaptured ? PoseCaptureStatus.CAPTURED : PoseCaptureStatus.UNCAPTURED };
                }).ToList())), articulationEvent);
        }
    }
}
