using System.Collections.Generic;
using R3;

namespace CytaZo
{
    /// <summary>
    /// The finger animation captures of every glove, published by MLModelManager.
    /// </summary>
    public static class ArticulationState
    {
        private static readonly Subject<(GloveCaptureStates<CapturableState<AnimationKey>>, ArticulationEvent)> Changes = new();

        private static GloveCaptureStates<CapturableState<AnimationKey>> _current =
            new(new Dictionary<ProfileGlove, IReadOnlyList<CapturableState<AnimationKey>>>());

        /// <summary>
        /// Every glove's animation states with the event that made them. A subscriber first gets the
        /// current states (a CURRENT event, for every glove), then each change.
        /// </summary>
        public static Observable<(GloveCaptureStates<CapturableState<AnimationKey>>, ArticulationEvent)> State =>
            Observable.Defer(() => Changes.Prepend((_current, ArticulationEvent.Current)));

        internal static void Publish(GloveCaptureStates<CapturableState<AnimationKey>> states, ArticulationEvent articulationEvent)
        {
            _current = states;
            Changes.OnNext((states, articulationEvent));
        }
    }

    /// <summary>
    /// One hand's finger animation, by its label ("Basic", "Splay").
    /// </summary>
    public readonly record struct AnimationKey(Handedness Handedness, string Label);

    public sealed class ArticulationEvent : CaptureEvent
    {
        public static readonly ArticulationEvent Current = new(CaptureEventType.CURRENT);

        /// <summary>
        /// The animation the event is about, when it is about one.
        /// </summary>
        public AnimationKey? CapturableId { get; }

        public ArticulationEvent(CaptureEventType type, ProfileGlove glove, AnimationKey? capturableId) : base(type, glove, false)
        {
            CapturableId = capturableId;
        }

        public ArticulationEvent(CaptureEventType type) : base(type, default, true)
        {
        }
    }
}
