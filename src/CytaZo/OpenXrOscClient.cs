/*
 * Sends glove data and tracker settings as OSC packets over UDP to a receiver on the loopback
 * address. While enabled, every merged glove data frame produces a controller message and an
 * orientation message. It also produces a kinematic message when bone transforms are present, and
 * each message is built and sent on a thread-pool task. For each hand, four timer-driven triggers
 * pair the current OpenXrTrackerManager state with that hand's latest frame, then send
 * calibration, offset, location and source messages. Initialize should be called with bone
 * positions before kinematic messages can succeed.
 */
using System.Net.Sockets;
using UnityEngine;
using R3;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CytaZo
{
    public class OpenXrOscClient : MonoBehaviour
    {
        public static readonly int Port = 9002;

        /// <summary>
        /// Read when each trigger is built in OnEnable, so a change applies only after the
        /// component is next enabled.
        /// </summary>
        public static float StatusIntervalSeconds = 3;

        /// <summary>
        /// Connected in Awake, so every Send goes to the loopback port without naming an endpoint.
        /// </summary>
        private UdpClient _udpClient;

        /// <summary>
        /// Supplies the local bone positions for kinematic messages; stays null until Initialize
        /// runs.
        /// </summary>
        private IBonePositions _bonePositions;

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public void Initialize(IBonePositions bonePositions)
        {
            _bonePositions = bonePositions;
        }

        private void Awake()
        {
            // UdpClient(host, port) sets a default remote endpoint; UDP needs no listener for this
            // to succeed.
            _udpClient = new UdpClient(System.Net.IPAddress.Loopback.ToString(), Port);
        }

        private void OnApplicationQuit()
        {
            _udpClient?.Close();
        }

        private void OnDestroy()
        {
            _udpClient?.Close();
        }

        private void OnEnable()
        {
            var dataFrames = MLModelManager.GloveDataFrames.MergeGloveEmissions();
            // Work runs through Task.Run, keeping message building and socket sends off the
            // emitting thread; tasks are not ordered, so packets from consecutive frames can
            // arrive out of order.
            _subscriptions.Add(dataFrames.Subscribe(df => RunInAnotherThread(() =>
                {
                    SendControllerMessage(df);
                })));
            _subscriptions.Add(dataFrames.Subscribe(df =>
            {
                RunInAnotherThread(() =>
                {
                    SendOrientationMessage(df);
                });

                // SendKinematicMessage indexes BoneTransforms, so it is skipped for frames without
                // them, while the orientation message is still sent.
                if (!df.BoneTransforms.IsDefined) return;
                RunInAnotherThread(() =>
                {
                    SendKinematicMessage(df);
                });
            }));

            foreach (Handedness handedness in Constants.BOTH_HANDS)
            {
                SetupCalibrateOffsetMessages(handedness);
                SetupTrackerOffsetMessages(handedness);
                SetupTrackerLocationMessages(handedness);
                SetupTrackerSourceMessages(handedness);
            }
        }

        private void OnDisable()
        {
            // Cleared, not disposed, so enabling again subscribes anew.
            _subscriptions.Clear();
        }

        private void SetupCalibrateOffsetMessages(Handedness handedness)
        {
            // Item1 is the selected state value and Item2 is the hand's latest frame, which
            // supplies the message header.
            _subscriptions.Add(this.GetTrackerMessageTrigger(handedness, (trackerState) => trackerState.IsCalibrating)
                .Subscribe(result => SendCalibrateOffsetMessage(result.Item1, result.Item2)));
        }

        private void SetupTrackerOffsetMessages(Handedness handedness)
        {
            _subscriptions.Add(this.GetTrackerMessageTrigger(handedness, (trackerState) => trackerState.Offsets)
                .Subscribe(result => SendTrackerOffsetMessage(result.Item1, result.Item2)));
        }

        private void SetupTrackerLocationMessages(Handedness handedness)
        {
            _subscriptions.Add(this.GetTrackerMessageTrigger(handedness, (trackerState) => trackerState.TrackerLocation)
                    .Subscribe(result => SendTrackerLocationMessage(result.Item1, result.Item2)));
        }

        private void SetupTrackerSourceMessages(Handedness handedness)
        {
            _subscriptions.Add(this.GetTrackerMessageTrigger(handedness, (trackerState) => trackerState.TrackerSource)
                .Subscribe(result => SendTrackerSourceMessage(result.Item1, result.Item2)));
        }


        /// <summary>
        /// Emits on every StatusIntervalSeconds tick, and also at once when the selected field
        /// changes, since DistinctUntilChangedBy drops state updates that leave it equal. Nothing
        /// is emitted before the first tick, and WithLatestFrom drops values until a frame for this
        /// hand has arrived. Example with the default 3 s interval and a location change at 4 s:
        /// sends at 3, 4, 6 and 9 s, each carrying the value current at that moment.
        /// </summary>
        private Observable<(T, DataFrame)> GetTrackerMessageTrigger<T>(Handedness handedness, Func<OpenXrTrackerState, T> selector)
        {
            var trackerState = OpenXrTrackerManager.GetState(handedness).DistinctUntilChangedBy(selector);
            var timer = Observable.Interval(TimeSpan.FromSeconds(StatusIntervalSeconds));
            var selectedValues = timer.CombineLatest(trackerState, (_, trackerState) => selector(trackerState));

            return selectedValues.WithLatestFrom(
                MLModelManager.GloveDataFrames.MergeGloveEmissions().Where(df => df.ProfileGlove.Handedness == handedness),
                (selected, df) => (selected, df)
            );
        }

        private void SendControllerMessage(DataFrame df)
        {
            // Every message starts with the same five fields: timecode, performer id, handedness
            // as int, glove id and a fixed device label. Button presses follow as 0/1 ints, with
            // analog scalars and joystick x/y passed as raw values.
            var message = OscMessage.Construct(
                "/v1/controller_input/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                ToInt(df.Controller.IsPressed(ControllerButton.IDLE)),
                ToInt(df.Controller.IsPressed(ControllerButton.GRIP)),
                df.Controller.GetButtonState(ControllerButton.GRIP).Scalar,
                ToInt(df.Controller.IsPressed(ControllerButton.BUTTON_1)),
                ToInt(df.Controller.IsPressed(ControllerButton.BUTTON_2)),
                ToInt(df.Controller.IsPressed(ControllerButton.TRIGGER)),
                df.Controller.GetButtonState(ControllerButton.TRIGGER).Scalar,
                ToInt(df.Controller.IsPressed(ControllerButton.MENU)),
                df.Controller.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.x,
                df.Controller.GetButtonState(ControllerButton.JOYSTICK_AXES).Axes.y,
                ToInt(df.Controller.IsPressed(ControllerButton.PINCH)),
                df.Controller.GetButtonState(ControllerButton.PINCH).Scalar
            );
            _udpClient.Send(message, message.Length);
        }

        private void SendOrientationMessage(DataFrame df)
        {
            var orientation = df.GloveOrientation.Orientation;
            var message = OscMessage.Construct(
                "/v1/orientation/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                df.GloveOrientation.Accelerometer.x,
                df.GloveOrientation.Accelerometer.y,
                df.GloveOrientation.Accelerometer.z,
                orientation.x,
                orientation.y,
                orientation.z,
                orientation.w
            );
            _udpClient.Send(message, message.Length);
        }

        private void SendKinematicMessage(DataFrame df)
        {
            // A list is needed because the argument count depends on the Bone enum: five header
            // fields plus seven per bone.
            var argumentList = new List<object>
            {
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
            };

            // Enum.GetValues returns members sorted by value, which fixes the order the receiver
            // must parse. Example: with 20 bones the message carries 5 + 20 × 7 = 145 arguments.
            foreach (Bone bone in Enum.GetValues(typeof(Bone)))
            {
                // Positions come from _bonePositions, not from the frame; only rotations are read
                // from the frame's transforms.
                var position = VivePositionToOpenXr(_bonePositions.GetLocalPosition(df.ProfileGlove.Handedness, bone));
                argumentList.Add(position.x);
                argumentList.Add(position.y);
                argumentList.Add(position.z);

                var rotation = ViveRotationToOpenXr(df.BoneTransforms.Transforms[bone].Rotation);
                argumentList.Add(rotation.x);
                argumentList.Add(rotation.y);
                argumentList.Add(rotation.z);
                argumentList.Add(rotation.w);
            }

            var message = OscMessage.Construct("/v1/animation/kinematic/all", argumentList.ToArray());
            _udpClient.Send(message, message.Length);
        }

        private void SendCalibrateOffsetMessage(bool isCalibrating, DataFrame df)
        {
            var message = OscMessage.Construct(
                "/v1/config/tracker_offset_calibration/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                ToInt(isCalibrating)
            );
            _udpClient.Send(message, message.Length);
        }

        private void SendTrackerOffsetMessage(OffsetData offsets, DataFrame df)
        {
            var rotation = offsets.Rotation;
            var pos = offsets.Position;
            var message = OscMessage.Construct(
                "/v1/config/set_tracker_offset/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                pos.x,
                pos.y,
                pos.z,
                rotation.x,
                rotation.y,
                rotation.z,
                rotation.w
            );
            _udpClient.Send(message, message.Length);
        }

        private void SendTrackerLocationMessage(OpenXrTrackerLocation location, DataFrame df)
        {
            var message = OscMessage.Construct(
                "/v1/config/set_tracker_location/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                (int)location
            );
            _udpClient.Send(message, message.Length);
        }

        private void SendTrackerSourceMessage(OpenXrTrackerSource source, DataFrame df)
        {
            var message = OscMessage.Construct(
                "/v1/config/set_tracker_source/all",
                df.Timecode,
                df.ProfileGlove.ProfileId.PerformerId,
                (int)df.ProfileGlove.Handedness,
                df.ProfileGlove.GloveId,
                "Reality Glove",
                (int)source
            );
            _udpClient.Send(message, message.Length);
        }

        private int ToInt(bool input) => input ? 1 : 0;

        /// <summary>
        /// Mirrors through the plane x = 0: (0.1, 0.2, 0.3) becomes (-0.1, 0.2, 0.3).
        /// </summary>
        private Vector3 VivePositionToOpenXr(Vector3 v) => new Vector3(-v.x, v.y, v.z);

        /// <summary>
        /// Matches the position mirror: the mirrored rotation is (x, -y, -z, w), and its negation
        /// (-x, y, z, -w) is the same rotation. Example: 90° about Y, (0, 0.707, 0, 0.707), becomes
        /// (0, 0.707, 0, -0.707), a -90° turn about Y.
        /// </summary>
        private Quaternion ViveRotationToOpenXr(Quaternion q) => new Quaternion(-q.x, q.y, q.z, -q.w);

        /// <summary>
        /// Execute an action in another thread from the thread pool, catching exceptions
        /// </summary>
        public void RunInAnotherThread(Action action)
        {
            // Exceptions are caught inside the task and logged, so a failing send never leaves an
            // unobserved faulted task; the caller does not wait for completion.
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            });
        }

        [ContextMenu("Test Haptics")]
        public void TestHaptics()
        {
            // Sends two haptic messages to the client's destination that differ only in the first
            // argument; needs Awake to have created the socket first.
            var message = OscMessage.Construct("/v1/output/haptic", 1, 255, 100, 1000);
            _udpClient.Send(message, message.Length);
            message = OscMessage.Construct("/v1/output/haptic", 2, 255, 100, 1000);
            _udpClient.Send(message, message.Length);
        }
    }
}
