using System.Collections.Generic;

namespace CytaZo
{
    /// <summary>
    /// The capture states of every known glove at one moment. A new instance is published on every
    /// change, so a subscriber may keep the one it was given.
    /// </summary>
    public sealed class GloveCaptureStates<T>
    {
        private readonly IReadOnlyDictionary<ProfileGlove, IReadOnlyList<T>> _states;

        public GloveCaptureStates(IReadOnlyDictionary<ProfileGlove, IReadOnlyList<T>> states)
        {
            _states = states;
        }

        public bool HasPoseState(ProfileGlove glove) => glove != null && _states.ContainsKey(glove);

        public IEnumerable<T> GetPoseState(ProfileGlove glove) => _states[glove];
    }

    public enum CaptureEventType
    {
        /// <summary>
        /// The states as they are when a subscriber joins.
        /// </summary>
        CURRENT,
        GLOVE_ADDED,
        START_CAPTURING,
        PROGRESS,
        CAPTURED,
        CANCELLED,
        REMOVED,
        LOADED
    }

    /// <summary>
    /// What changed the states: for one glove, or for every glove (CURRENT, resets and loads).
    /// </summary>
    public abstract class CaptureEvent
    {
        private readonly ProfileGlove _glove;
        private readonly bool _isForEveryGlove;

        public CaptureEventType Type { get; }

        protected CaptureEvent(CaptureEventType type, ProfileGlove glove, bool isForEveryGlove)
        {
            Type = type;
            _glove = glove;
            _isForEveryGlove = isForEveryGlove;
        }

        public bool IsForGlove(ProfileGlove glove) => _isForEveryGlove || Equals(_glove, glove);

        public bool IsPoseStartCapturingEvent() => Type == CaptureEventType.START_CAPTURING;

        public bool IsPoseCapturedEvent() => Type == CaptureEventType.CAPTURED;
    }

    /// <summary>
    /// A capturable of one glove, as an event names it.
    /// </summary>
    public readonly record struct ProfileGloveCapturable<T>(ProfileGlove Glove, T Id);

    /// <summary>
    /// The capture state of one capturable; a missing state reads as UNCAPTURED.
    /// </summary>
    public class CapturableState<T>
    {
        public T Id { get; set; }

        public PoseCaptureStatus State { get; set; }

        /// <summary>
        /// 0..100 while capturing.
        /// </summary>
        public float CaptureProgress { get; set; }

        public override string ToString() => $"{Id}: {State} {CaptureProgress}";
    }
}
