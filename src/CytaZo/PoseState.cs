using System.Collections.Generic;
using R3;

namespace CytaZo
{
    /// <summary>
    /// The pose bindings of every glove's buttons, published by MLModelManager.
    /// </summary>
    public static class PoseState
    {
        /// <summary>
        /// The path the joystick pose is captured along.
        /// </summary>
        public static readonly BehaviorSubject<JoystickTargetPath.Type> BaseJoystickPath = new(default);

        private static readonly Subject<(GloveCaptureStates<PoseControllerButton>, PoseEvent)> Changes = new();

        private static GloveCaptureStates<PoseControllerButton> _current =
            new(new Dictionary<ProfileGlove, IReadOnlyList<PoseControllerButton>>());

        /// <summary>
        /// Every glove's button states with the event that made them. A subscriber first gets the
        /// current states (a CURRENT event, for every glove), then each change.
        /// </summary>
        public static Observable<(GloveCaptureStates<PoseControllerButton>, PoseEvent)> State =>
            Observable.Defer(() => Changes.Prepend((_current, PoseEvent.Current)));

        /// <summary>
        /// The button states of one glove, from when the glove is known, on every change.
        /// </summary>
        public static Observable<IEnumerable<PoseControllerButton>> GloveButtonStates(ProfileGlove glove) =>
            State.Where(x => x.Item1.HasPoseState(glove)).Select(x => x.Item1.GetPoseState(glove));

        internal static void Publish(GloveCaptureStates<PoseControllerButton> states, PoseEvent poseEvent)
        {
            _current = states;
            Changes.OnNext((states, poseEvent));
        }
    }

    public sealed class PoseEvent : CaptureEvent
    {
        public static readonly PoseEvent Current = new(CaptureEventType.CURRENT);

        /// <summary>
        /// The button the event is about, when it is about one.
        /// </summary>
        public ProfileGloveButton? Button { get; }

        public PoseEvent(CaptureEventType type, ProfileGloveButton button) : base(type, button.Glove, false)
        {
            Button = button;
        }

        public PoseEvent(CaptureEventType type, ProfileGlove glove) : base(type, glove, false)
        {
        }

        public PoseEvent(CaptureEventType type) : base(type, default, true)
        {
        }
    }
}
