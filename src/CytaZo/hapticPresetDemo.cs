/*
 * Plays one haptic preset on a RealityDevice each time play is set. Update wraps presetEffect in a
 * HapticPacket preset, serialises it with protobuf and writes it to the device's haptic
 * characteristic.
 */
using Google.Protobuf;
using UnityEngine;
using UnityEngine.Serialization;

namespace CytaZo
{
    /// <summary>
    /// Demo script to play back a haptic preset
    /// </summary>
    public class hapticPresetDemo : MonoBehaviour
    {
        public RealityDevice device;
        public bool play;
        public WaveformEffect presetEffect;
        
        private void Start()
        {

        }

        private void Update()
        {
            if(play)
            {
                // The flag is reset first, so each time it is set exactly one packet is sent.
                play = false;
                var packet = new HapticPacket();
                packet.Preset = new HapticPacket.Types.HapticPreset();
                packet.Preset.WaveformEffect.Add(presetEffect);
                
                byte[] bytes = packet.ToByteArray();
                device.Write(device.CytaZoService, device.HapticCharacteristic, bytes, false);
            }
        }
    }
}
