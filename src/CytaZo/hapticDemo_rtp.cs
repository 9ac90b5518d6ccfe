using Google.Protobuf;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace CytaZo
{
    /// <summary>
    /// Demo script to play back haptic just in real time wave form specification
    /// </summary>
    public class hapticDemo_rtp : MonoBehaviour
    {
        public BleManager bleManager;

        public Handedness hand;
        public bool play;

        public byte amplitude;
        public float durationMs;
        
        void Start()
        {
        
        }

        // Update is called once per frame
        void Update()
        {
            if (play)
            {
                // One pulse is built per toggle of the flag.
                play = false;

                var oneShotDirect = new HapticPacket
                {
                    Direct = new HapticPacket.Types.HapticDirectDrive
                    {
                        WaveformAmplitude = amplitude,
                        WaveformDuration = durationMs
                    }
                };

                // The bytes are built but never written here, and the BleManager and hand fields
                // are not read.
                var bytes = oneShotDirect.ToByteArray();
            }
        }
    }
}
