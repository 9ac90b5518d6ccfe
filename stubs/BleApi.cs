// Stands for BleApi, the native Bluetooth LE library (a Windows DLL) BleManager calls. The gloves
// are simulated (added through BleApi.Simulator); advertisements and connection changes arrive
// from PollData, on the caller's thread, so a connection change is told after the call that made it.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public static class BleApi
{
    public enum ConnectionState
    {
        DISCONNECTED = 0,
        CONNECTED = 1
    }

    /// <summary>A characteristic value; only the first size bytes of buf count.</summary>
    public struct BLEData
    {
        public byte[] buf;
        public short size;
        public ulong deviceId;
        public string serviceUuid;
        public string characteristicUuid;
    }

    public struct ErrorMessage
    {
        public string msg;
    }

    /// <summary>deviceName points to the advertised name as a UTF-16 string, valid during the call.</summary>
    public delegate void AdvertisementCallback(IntPtr deviceName, short rssi, ulong deviceId);

    public delegate void ConnectionCallback(ulong deviceId, ConnectionState state);

    public const int MaxPayloadSize = 512;

    private static readonly object Gate = new();
    private static AdvertisementCallback s_advertisementCallback;
    private static readonly Queue<BLEData> Received = new();
    private static readonly Queue<(ConnectionCallback callback, ulong id, ConnectionState state)> ConnectionChanges = new();
    private static string s_lastError = "";

    public static void StartDeviceScan(AdvertisementCallback callback)
    {
        lock (Gate)
        {
            s_advertisementCallback = callback;
            foreach (var glove in Simulator.GlovesUnlocked)
            {
                glove.PollsUntilAdvertisement = 0;
            }
        }
    }

    public static void StopDeviceScan()
    {
        lock (Gate)
        {
            s_advertisementCallback = null;
        }
    }

    /// <summary>The callback hears CONNECTED, or DISCONNECTED when the connection fails or drops.</summary>
    public static void ConnectDevice(ulong deviceId, ConnectionCallback callback)
    {
        ConnectionState result;
        lock (Gate)
        {
            var glove = Simulator.Find(deviceId);
            if (glove == null || !glove.IsOn)
            {
                s_lastError = $"Could not connect to device 0x{deviceId:X}: not found";
                result = ConnectionState.DISCONNECTED;
            }
            else
            {
                glove.IsConnected = true;
                glove.ConnectionCallback = callback;
                result = ConnectionState.CONNECTED;
            }
            ConnectionChanges.Enqueue((callback, deviceId, result));
        }
    }

    public static void DisconnectDevice(ulong deviceId, bool block)
    {
        Simulator.Find(deviceId)?.Drop();
    }

    /// <summary>
    /// Notifications and indications are treated alike here: a subscribed value arrives through
    /// PollData either way, with none of the acknowledgement the BLE standard requires for each
    /// indication.
    /// </summary>
    public static bool EnableCharacteristicNotification(ulong deviceId, string serviceUuid, string characteristicUuid, bool block)
    {
        return Enable(deviceId, serviceUuid, characteristicUuid);
    }

    public static bool EnableCharacteristicIndication(ulong deviceId, string serviceUuid, string characteristicUuid, bool block)
    {
        return Enable(deviceId, serviceUuid, characteristicUuid);
    }

    private static bool Enable(ulong deviceId, string serviceUuid, string characteristicUuid)
    {
        lock (Gate)
        {
            var glove = ConnectedGlove(deviceId, "subscribe");
            return glove != null && glove.Subscribed.Add((serviceUuid, characteristicUuid));
        }
    }

    /// <summary>The characteristic's last value, notified or written.</summary>
    public static bool ReadCharacteristic(ref BLEData data, bool block)
    {
        // No request reaches a device here: the value read is the one last stored by Notify or
        // WriteCharacteristic, and a characteristic never notified or written reads as false,
        // where on real hardware a read asks the peripheral for its current value.
        lock (Gate)
        {
            var glove = ConnectedGlove(data.deviceId, "read");
            if (glove == null || !glove.Values.TryGetValue((data.serviceUuid, data.characteristicUuid), out var value))
            {
                return false;
            }
            data.buf = new byte[MaxPayloadSize];
            Array.Copy(value, data.buf, value.Length);
            data.size = (short)value.Length;
            return true;
        }
    }

    public static bool WriteCharacteristic(BLEData data, bool withResponse, bool block)
    {
        lock (Gate)
        {
            var glove = ConnectedGlove(data.deviceId, "write");
            if (glove == null)
            {
                return false;
            }
            // The written bytes become the value later reads return, as if the glove kept them; on
            // real hardware, what a read returns after a write is up to the peripheral.
            var payload = data.buf.Take(data.size).ToArray();
            glove.Values[(data.serviceUuid, data.characteristicUuid)] = payload;
            glove.WritesList.Add(new SimulatedWrite(data.characteristicUuid, payload));
            return true;
        }
    }

    /// <summary>The next notification; false when none, and then due gloves advertise if a scan runs.</summary>
    public static bool PollData(out BLEData data, bool block)
    {
        List<(ConnectionCallback callback, ulong id, ConnectionState state)> changes;
        lock (Gate)
        {
            changes = ConnectionChanges.ToList();
            ConnectionChanges.Clear();
        }
        foreach (var (connectionCallback, id, state) in changes)
        {
            connectionCallback?.Invoke(id, state);
        }

        List<(string name, short rssi, ulong id)> advertisements;
        AdvertisementCallback callback;
        lock (Gate)
        {
            if (Received.Count > 0)
            {
                data = Received.Dequeue();
                return true;
            }
            data = default;
            callback = s_advertisementCallback;
            if (callback == null)
            {
                return false;
            }
            advertisements = new List<(string, short, ulong)>();
            foreach (var glove in Simulator.GlovesUnlocked.Where(g => g.IsOn && !g.IsConnected))
            {
                if (glove.PollsUntilAdvertisement-- <= 0)
                {
                    glove.PollsUntilAdvertisement = Simulator.AdvertisingIntervalPolls;
                    advertisements.Add((glove.Name, glove.Rssi, glove.Id));
                }
            }
        }
        foreach (var (name, rssi, id) in advertisements)
        {
            var namePointer = Marshal.StringToHGlobalUni(name);
            try
            {
                callback(namePointer, rssi, id);
            }
            finally
            {
                Marshal.FreeHGlobal(namePointer);
            }
        }
        return false;
    }

    /// <summary>The last error since the previous call, or an empty message.</summary>
    public static void GetError(out ErrorMessage buf)
    {
        lock (Gate)
        {
            buf = new ErrorMessage { msg = s_lastError };
            s_lastError = "";
        }
    }

    /// <summary>Stops scanning and closes every connection without further callbacks.</summary>
    public static void Quit()
    {
        lock (Gate)
        {
            s_advertisementCallback = null;
            Received.Clear();
            ConnectionChanges.Clear();
            foreach (var glove in Simulator.GlovesUnlocked)
            {
                glove.IsConnected = false;
                glove.ConnectionCallback = null;
                glove.Subscribed.Clear();
            }
        }
    }

    private static SimulatedGlove ConnectedGlove(ulong deviceId, string action)
    {
        var glove = Simulator.Find(deviceId);
        if (glove == null || !glove.IsConnected)
        {
            s_lastError = $"Cannot {action} device 0x{deviceId:X}: not connected";
            return null;
        }
        return glove;
    }

    /// <summary>The simulated Bluetooth surroundings: the gloves in range.</summary>
    public static class Simulator
    {
        /// <summary>A glove advertises on a scan's first poll, then every this many empty polls.</summary>
        public const int AdvertisingIntervalPolls = 30;

        private static readonly List<SimulatedGlove> Gloves = new();

        internal static IEnumerable<SimulatedGlove> GlovesUnlocked => Gloves;

        public static bool IsScanning
        {
            get
            {
                lock (Gate)
                {
                    return s_advertisementCallback != null;
                }
            }
        }

        /// <summary>A glove in range and switched on, advertising name with the given signal strength.</summary>
        public static SimulatedGlove AddGlove(string name, short rssi, ulong id)
        {
            lock (Gate)
            {
                var glove = new SimulatedGlove(name, rssi, id);
                Gloves.Add(glove);
                return glove;
            }
        }

        internal static SimulatedGlove Find(ulong id)
        {
            lock (Gate)
            {
                return Gloves.FirstOrDefault(g => g.Id == id);
            }
        }
    }

    public readonly struct SimulatedWrite
    {
        public readonly string CharacteristicUuid;
        public readonly byte[] Payload;

        public SimulatedWrite(string characteristicUuid, byte[] payload)
        {
            CharacteristicUuid = characteristicUuid;
            Payload = payload;
        }
    }

    public class SimulatedGlove
    {
        public string Name { get; }
        public ulong Id { get; }
        /// <summary>
        /// The signal strength stays as given to AddGlove in every advertisement, unlike a real
        /// radio, whose RSSI varies from one advertisement to the next.
        /// </summary>
        public short Rssi { get; }
        public bool IsOn { get; private set; } = true;
        public bool IsConnected { get; internal set; }

        internal int PollsUntilAdvertisement;
        internal ConnectionCallback ConnectionCallback;
        internal readonly HashSet<(string, string)> Subscribed = new();
        internal readonly Dictionary<(string, string), byte[]> Values = new();
        internal readonly List<SimulatedWrite> WritesList = new();

        internal SimulatedGlove(string name, short rssi, ulong id)
        {
            Name = name;
            Rssi = rssi;
            Id = id;
        }

        /// <summary>Everything written to the glove, oldest first.</summary>
        public IReadOnlyList<SimulatedWrite> Writes
        {
            get
            {
                lock (Gate)
                {
                    return WritesList.ToList();
                }
            }
        }

        /// <summary>A new value, sent (true) while connected and subscribed to it.</summary>
        public bool Notify(string serviceUuid, string characteristicUuid, byte[] value)
        {
            lock (Gate)
            {
                Values[(serviceUuid, characteristicUuid)] = value;
                if (!IsConnected || !Subscribed.Contains((serviceUuid, characteristicUuid)))
                {
                    return false;
                }
                var data = new BLEData
                {
                    buf = new byte[MaxPayloadSize],
                    size = (short)value.Length,
                    deviceId = Id,
                    serviceUuid = serviceUuid,
                    characteristicUuid = characteristicUuid
                };
                Array.Copy(value, data.buf, value.Length);
                Received.Enqueue(data);
                return true;
            }
        }

        /// <summary>Switched off: the connection drops and the glove stops advertising.</summary>
        public void SwitchOff()
        {
            lock (Gate)
            {
                IsOn = false;
            }
            Drop();
        }

        /// <summary>Switched on again: it advertises on the next poll of a scan.</summary>
        public void SwitchOn()
        {
            lock (Gate)
            {
                IsOn = true;
                PollsUntilAdvertisement = 0;
            }
        }

        /// <summary>Ends the connection, if any; the connection callback hears it on the next poll.</summary>
        internal void Drop()
        {
            lock (Gate)
            {
                if (!IsConnected)
                {
                    return;
                }
                IsConnected = false;
                Subscribed.Clear();
                PollsUntilAdvertisement = 0;
                ConnectionChanges.Enqueue((ConnectionCallback, Id, ConnectionState.DISCONNECTED));
                ConnectionCallback = null;
            }
        }
    }
}
