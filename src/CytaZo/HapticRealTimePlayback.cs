/*
 * Sends one direct-drive haptic command each time _play is set, for example from the inspector.
 * Update builds a HapticPacket with the chosen amplitude and duration, serialises it with protobuf
 * and writes the bytes to the RealityDevice on the same GameObject.
 */
using System;
using Google.Protobuf;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// Demo script to play back haptic just in real time wave form specification
    /// </summary>
    public class HapticRealTimePlayback : MonoBehaviour
    {
        public static readonly R3.Subject<HapticFeedback> HapticsUpdated = new();

        [SerializeField] private bool   _play;
        [SerializeField] private byte   _amplitude;
        [SerializeField] private float  _durationMs;
        
        private RealityDevice _device;

        private void Start()
        {
            _device = GetComponent<RealityDevice>();
            // Fails at startup when the GameObject has no RealityDevice, so Update never writes
            // through a null device.
            if (_device == null)
            {
                throw new Exception("No device found");
            }
        }

        private void Update()
        {
            if (_play)
            {
                // The flag is cleared before sending, so each time it is set exactly one packet
                // goes out.
                _play = false;

                var oneShotDirect = new HapticPacket
                {
                    Direct = new HapticPacket.Types.HapticDirectDrive
                    {
                        WaveformAmplitude = _amplitude,
                        WaveformDuration = _durationMs
                    }
                };

                var bytes = oneShotDirect.ToByteArray();
                
                _device.Write(_device.CytaZoService, _device.HapticCharacteristic, bytes, false);
            }
        }
    }
}
