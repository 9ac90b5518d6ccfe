using System.Linq;
using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// One hand's glove slot, a child of the BleManager. BleManager binds it to a glove's address
    /// and calls OnConnect, OnReceive and OnDisconnect; the reports hold the latest data received.
    /// </summary>
    public class RealityDevice : MonoBehaviour
    {
        public const string CYTAZO_SERVICE_UUID = "{c7a20001-4f1e-4b6a-9d1c-2e5b7a0c3f10}";
        public const string ANIMATION_CHARACTERISTIC_UUID = "{c7a20002-4f1e-4b6a-9d1c-2e5b7a0c3f10}";
        public const string HAPTIC_CHARACTERISTIC_UUID = "{c7a20003-4f1e-4b6a-9d1c-2e5b7a0c3f10}";
        public const string BATTERY_SERVICE_UUID = "{0000180f-0000-1000-8000-00805f9b34fb}";
        public const string BATTERY_LEVEL_CHARACTERISTIC_UUID = "{00002a19-0000-1000-8000-00805f9b34fb}";

        /// <summary>
        /// Set before the BleManager wakes; BleManager only binds gloves of this hand to the slot.
        /// </summary>
        public Handedness Handedness;

        /// <summary>
        /// The bound glove's Bluetooth address, 0 when none.
        /// </summary>
        public ulong Uuid;

        public string AdvertisingName;

        /// <summary>
        /// Example: address 26 gives "0x1A", as in RealityGloveState.
        /// </summary>
        public string Id => $"0x{Uuid:X}";

        public bool IsConnected { get; private set; }

        public byte BatteryPercent { get; private set; }

        public string CytaZoService => CYTAZO_SERVICE_UUID;

        public string HapticCharacteristic => HAPTIC_CHARACTERISTIC_UUID;

        public float[] CapacitanceReport { get; private set; } = new float[0];

        public Quaternion OrientationReport { get; private set; } = Quaternion.identity;

        public Vector3 AccelerometerReport { get; private set; }

        public Vector3 GyroscopeReport { get; private set; }

        private BleManager Manager => GetComponentInParent<BleManager>();

        public void OnConnect(ulong deviceId)
        {
            Debug.Log($"{Handedness} glove {AdvertisingName}-{Id} connected");
            IsConnected = true;
            Manager.Subscribe(deviceId, CYTAZO_SERVICE_UUID, ANIMATION_CHARACTERISTIC_UUID, BleManager.ListenerType.Notification);
            Manager.Subscribe(deviceId, BATTERY_SERVICE_UUID, BATTERY_LEVEL_CHARACTERISTIC_UUID, BleManager.ListenerType.Notification);
        }

        public void OnReceive(string serviceUuid, string characteristicUuid, byte[] data)
        {
            if (serviceUuid == CYTAZO_SERVICE_UUID && characteristicUuid == ANIMATION_CHARACTERISTIC_UUID)
            {
                var packet = AnimationPacket.Parser.ParseFrom(data);
                CapacitanceReport = packet.CapacitanceReport.ToArray();
                // A report missing from the packet keeps the previous value.
                if (packet.OrientationReport != null)
                {
                    var o = packet.OrientationReport;
                    OrientationReport = new Quaternion(o.X, o.Y, o.Z, o.W);
                }
                if (packet.AccelerometerReport != null)
                {
                    var a = packet.AccelerometerReport;
                    AccelerometerReport = new Vector3(a.X, a.Y, a.Z);
                }
                if (packet.GyroscopeReport != null)
                {
                    var g = packet.GyroscopeReport;
                    GyroscopeReport = new Vector3(g.X, g.Y, g.Z);
                }
            }
            else if (serviceUuid == BATTERY_SERVICE_UUID && characteristicUuid == BATTERY_LEVEL_CHARACTERISTIC_UUID && data.Length > 0)
            {
                // The standard battery level is one byte, 0 to 100.
                BatteryPercent = data[0];
            }
        }

        /// <summary>
        /// The last capacitances are cleared too, so a reconnected glove emits nothing until its
        /// first new packet.
        /// </summary>
        public void OnDisconnect()
        {
            Debug.Log($"{Handedness} glove {AdvertisingName}-{Id} disconnected");
            IsConnected = false;
            CapacitanceReport = new float[0];
        }

        public void Disconnect()
        {
            Manager.DisconnectDevice(Uuid);
        }

        public void Write(string serviceUuid, string characteristicUuid, byte[] payload, bool withResponse)
        {
            Manager.Write(Uuid, serviceUuid, characteristicUuid, payload, withResponse);
        }
    }
}
