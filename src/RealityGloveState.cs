/*
 * Mutable state of one advertised glove, keyed by Uuid in BleManager. Name, Uuid, Rssi, Id,
 * Handedness and IsPaired are serialized to JSON for PlayerPrefs.
 */
using Newtonsoft.Json;
using CytaZo;

public class RealityGloveState {
    public RealityGloveState(string name, ulong uuid, string id, int rssi, Handedness handedness, bool isPaired = false) {
        Name = name;
        Uuid = uuid;
        Id = id;
        Rssi = rssi;
        Handedness = handedness;
        IsPaired = isPaired;
    }

    public string Name;
    public ulong Uuid;
    public int Rssi;
    public string Id;
    public Handedness Handedness;
    public bool IsPaired;
    /// <summary>
    /// Runtime-only fields, so they reset to false and 0 after loading.
    /// </summary>
    [JsonIgnore]
    public bool IsConnected;
    [JsonIgnore] public byte BatteryPercent;

    public override string ToString() {
        return $"{Name},{Uuid},{Id},{Handedness},IsPaired:{IsPaired},IsConnected:{IsConnected}";
    }

    public string NameAndId() {
        return Name + "-" + Id;
    }
    public string NameAndIdAndRssi() {
        return $"{Name}-{Id} ({Rssi}dBm)";
    }
}
