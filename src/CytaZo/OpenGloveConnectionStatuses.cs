/*
 * Holds the latest connection state of the left and right glove and republishes the whole holder
 * whenever a state changes. Both hands are seeded in the constructor, and every setter emits this
 * same instance, so subscribers read current values through it rather than receiving a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R3;

namespace CytaZo
{

    public class OpenGloveConnectionStatuses : IOpenGloveConnectionStatuses
    {
        /// <summary>
        /// Only LEFT and RIGHT keys exist; SetConnectionStatus rejects any other handedness instead
        /// of adding a key.
        /// </summary>
        private readonly Dictionary<Handedness, ConnectionState> _status;
        public readonly BehaviorSubject<OpenGloveConnectionStatuses> ConnectionStatusChanged;
        
        public OpenGloveConnectionStatuses(ConnectionState leftConnection, ConnectionState rightConnection)
        {
            _status = new Dictionary<Handedness, ConnectionState>()
            {
                { Handedness.LEFT, leftConnection },
                { Handedness.RIGHT, rightConnection },
            };
            // A behavior subject replays its latest value to each new subscriber, so a late
            // subscriber still sees the initial states at once.
            ConnectionStatusChanged = new BehaviorSubject<OpenGloveConnectionStatuses>(this);
        }

        public ConnectionState GetConnectionStatus(Handedness handedness) =>
            handedness switch
            {
                Handedness.LEFT => _status[Handedness.LEFT],
                Handedness.RIGHT => _status[Handedness.RIGHT],
                _ => throw new Exception($"Invalid handedness ${handedness}")
            };

        public void SetConnectionStatus(Handedness handedness, ConnectionState status)
        {
            if (!_status.ContainsKey(handedness))
                throw new ArgumentException($"Invalid handedness: {handedness}");
            _status[handedness] = status;
            ConnectionStatusChanged.OnNext(this);
        }

        public void SetStatuses(ConnectionState status)
        {
            // Copying the keys to a list keeps the loop from enumerating the dictionary's own key
            // collection while its values are reassigned; a single notification follows the whole
            // loop.
            foreach (var key in _status.Keys.ToList())
            {
                _status[key] = status;
            }
            ConnectionStatusChanged.OnNext(this);
        }

        public override string ToString()
        {
            return $"OpenGloveConnectionStatuses({Handedness.LEFT}:{_status[Handedness.LEFT]}-{Handedness.RIGHT}:{_status[Handedness.RIGHT]}";
        }
    }

}
