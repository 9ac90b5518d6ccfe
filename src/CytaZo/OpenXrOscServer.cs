/*
 * Receives OSC messages on port 9003 and republishes their parsed values through static R3
 * subjects that other components subscribe to. Start registers one handler per address, and each
 * handler goes through HandleMessage, which logs and drops any message whose parsing throws.
 * Calibrated tracker offsets and haptic requests become OnNext calls on OffsetsUpdated and
 * HapticsUpdated. The application name is only logged.
 */
using OscCore;
using System;
using UnityEngine;
using R3;
using System.Reflection;

namespace CytaZo
{
    public class OpenXrOscServer : MonoBehaviour
    {
        /// <summary>
        /// Static, so subscribers can attach before this component starts and stay attached after
        /// it is destroyed.
        /// </summary>
        public static readonly Subject<HapticFeedback> HapticsUpdated = new Subject<HapticFeedback>();

        public static readonly Subject<(Handedness handedness, OffsetData offsetData)> OffsetsUpdated
            = new Subject<(Handedness handedness, OffsetData offsetData)>();

        public static readonly Subject<(Handedness handedness, OpenXrTrackerLocation location)> LocationUpdated
            = new Subject<(Handedness handedness, OpenXrTrackerLocation location)>();

        public static readonly Subject<(Handedness handedness, OpenXrTrackerSource source)> SourceUpdated
            = new Subject<(Handedness handedness, OpenXrTrackerSource source)>();

        public static readonly int Port = 9003;

        private OscServer _oscServer;

        private void Start()
        {
            Debug.Log($"Starting OSC server on port {Port}");
            _oscServer = new OscServer(Port, 4096);

            _oscServer.TryAddMethod("/v1/config/calibrated_tracker_offset",
                message => HandleMessage("/v1/config/calibrated_tracker_offset", HandleTrackerOffset, message));

            _oscServer.TryAddMethod("/v1/output/haptic",
                message => HandleMessage("/v1/output/haptic", HandleHaptic, message));

            _oscServer.TryAddMethod("/v1/config/application_name",
                message => HandleMessage("/v1/config/application_name", HandleApplicationName, message));
        }

        private void OnDestroy()
        {
            _oscServer?.Dispose();
            OscServer.Remove(Port);
        }

        /// <summary>
        /// Any exception from a handler, such as an out-of-range element read or an invalid
        /// handedness, is logged with the address, and the message is discarded.
        /// </summary>
        private void HandleMessage(string address, Action<OscMessageValues> handler, OscMessageValues message)
        {
            try
            {
                handler(message);
            }
            catch (Exception e)
            {
                Debug.LogError($"Could not parse message for {address}: {e.Message}");
            }
        }

        private void HandleTrackerOffset(OscMessageValues message)
        {
            // Layout: int handedness at element 0, then position x, y, z and rotation x, y, z, w
            // as floats at elements 1 to 7.
            var handedness = GetHandedness(message.ReadIntElement(0));
            var posX = message.ReadFloatElement(1);
            var posY = message.ReadFloatElement(2);
            var posZ = message.ReadFloatElement(3);

            var position = new Vector3(posX, posY, posZ);

            var rotationX = message.ReadFloatElement(4);
            var rotationY = message.ReadFloatElement(5);
            var rotationZ = message.ReadFloatElement(6);
            var rotationW = message.ReadFloatElement(7);

            var rotation = new Quaternion(rotationX, rotationY, rotationZ, rotationW);

            OffsetsUpdated.OnNext((handedness, new OffsetData(position, rotation)));
        }

        private void HandleHaptic(OscMessageValues message)
        {
            var handedness = GetHandedness(message.ReadIntElement(0));
            // The cast keeps only the low byte, so 300 becomes 44. Element 2 is not read; the
            // duration comes from element 3.
            var amplitude = (byte)message.ReadIntElement(1);
            var hapticDurationS = message.ReadFloatElement(3);

            HapticsUpdated.OnNext(new HapticFeedback(handedness, amplitude, hapticDurationS));
        }

        private Handedness GetHandedness(int value)
        {
            // UNKNOWN is a defined member, so it passes GetEnumValue and is rejected here
            // separately.
            Handedness result = GetEnumValue<Handedness>(value);
            if (result == Handedness.UNKNOWN)
            {
                throw new Exception("Received unknown handedness");
            }
            return result;
        }

        private T GetEnumValue<T>(int value) where T : Enum
        {
            // A value with no matching member throws ArgumentException, which HandleMessage logs.
            // The boxed int is unboxed straight to T, which works when T's underlying type is int.
            if (Enum.IsDefined(typeof(T), value))
            {
                return (T)(object)value;
            }
            else
            {
                throw new ArgumentException($"Received Invalid value {value} for enum {typeof(T).Name}");
            }
        }

        private void HandleApplicationName(OscMessageValues values)
        {
            string applicationName = values.ReadStringElement(0);
            Debug.Log("Application name " + applicationName);
        }
    }
}
