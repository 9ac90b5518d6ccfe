/*
 * Connects up to two BLE gloves, one per hand, through the native BleApi. Advertisements whose
 * name contains "Reality" fill the static RealityGloves dictionary, keyed by address, which is
 * changed in place and republished with OnNext. Pairing keeps one glove per hand, stores paired
 * gloves in PlayerPrefs and binds the slot for that hand before connecting. Native callbacks post
 * their work to Main.MainContext, Update drains incoming data and native errors every frame, and
 * haptic events go as HapticPacket bytes to the connected slot of the matching hand. Scanning runs
 * until every slot is connected.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using R3;
using Google.Protobuf;
using Newtonsoft.Json;
using CytaZo;

public class BleManager : MonoBehaviour
{
    /// <summary>
    /// Selects which native enable call Subscribe queues.
    /// </summary>
    public enum ListenerType
    {
        Notification = 0,
        Indication = 1
    }
    /// <summary>
    /// Holds the haptic subscription made in OnEnable.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// The two slots, copied into s_bleDevices in Awake, left first. Each slot's Uuid is rebound
    /// whenever a glove for its hand is chosen or advertises.
    /// </summary>
    public RealityDevice LeftGlove;
    public RealityDevice RightGlove;
    /// <summary>
    /// The same dictionary instance is mutated and passed to OnNext again, so subscribers always
    /// receive one shared reference and must re-read it on each notification.
    /// </summary>
    public static readonly BehaviorSubject<Dictionary<ulong, RealityGloveState>> RealityGloves = new(new Dictionary<ulong, RealityGloveState>());

    /// <summary>
    /// Static so that the static native callbacks can reach the slots. It is set in Awake, so the
    /// last manager to wake wins.
    /// </summary>
    private static RealityDevice[] s_bleDevices;
    /// <summary>
    /// Keeps StartDeviceScan and StopDeviceScan from calling the native API twice in a row.
    /// </summary>
    private static bool s_isScanning = false;

    private readonly Queue<Action> _functionQueue = new Queue<Action>();

    /// <summary>
    /// True while ProcessQueue is running, so EnqueueFunction starts at most one coroutine.
    /// </summary>
    private bool _isProcessing;

    // Creates a byte array that is a subset of the source array
    public byte[] CreateSubset(byte[] sourceArray, int startIndex, int length) {
        // Array.Copy throws if startIndex plus length runs past the source. For example, a
        // 512-byte buffer with startIndex 0 and length 20 yields a 20-byte array.
        var subset = new byte[length];
        Array.Copy(sourceArray, startIndex, subset, 0, length);
        return subset;
    }

    private void Awake() {
        // Must run before any callback or the OnEnable subscription reads s_bleDevices.
        s_bleDevices = new[] { LeftGlove, RightGlove };

        // Subscribed in Awake and removed in OnDestroy, so pairing stays available while the
        // component is disabled.
        BluetoothDeviceDropdown.OnUserSelectedDevice += PairAndConnect;
        // load pre-paired devices and attempt to connect
        if (PlayerPrefs.HasKey(PlayerPrefKeys.BlePairedDevices)) {
            var bleDeviceStates = PlayerPrefs.GetString(PlayerPrefKeys.BlePairedDevices, "{}");
            // "{}" is only the fallback value; PersistPairedDevices always writes a JSON array.
            if (!string.IsNullOrEmpty(bleDeviceStates) && bleDeviceStates != "{}") {
                try {
                    // IsConnected and BatteryPercent are not stored, so loaded gloves start
                    // disconnected with battery 0.
                    var pairedDevices = JsonConvert.DeserializeObject<List<RealityGloveState>>(bleDeviceStates);
                    Debug.Log("Loaded devices from PlayerPrefs: " + string.Join(", ", pairedDevices));
                    var devicesDictionary = new Dictionary<ulong, RealityGloveState>();
                    // A duplicate Uuid makes Add throw, and a JSON null makes ForEach throw.
                    // Either way the catch logs a warning and nothing is loaded.
                    pairedDevices.ForEach(x => { devicesDictionary.Add(x.Uuid, x); });
                    // Replaces the empty starting dictionary wholesale.
                    RealityGloves.OnNext(devicesDictionary);
                }
                catch (Exception e) {
                    Debug.LogWarning($"Failed to deserialise {bleDeviceStates} with error:\n {e}");
                }
            }
        }
    }

    void OnEnable() {
        StartDeviceScan();
        // Merges haptic events from two sources into one stream.
        _subscriptions.Add(Observable.Merge(OpenXrOscServer.HapticsUpdated, OpenGloveLink.HapticsUpdated)
                .Subscribe(haptic => {
                    var hapticPacket = new HapticPacket
                    {
                        Direct = new HapticPacket.Types.HapticDirectDrive
                        {
                            WaveformAmplitude = haptic.Amplitude,
                            WaveformDuration = haptic.Duration
                        }
                    };

                    // Write returns early for a slot that is not connected, so haptics for an
                    // absent hand are dropped silently.
                    foreach (var device in s_bleDevices.Where(device => device.Handedness == haptic.Handedness)) {
                        Write(device.Uuid, device.CytaZoService, device.HapticCharacteristic, hapticPacket.ToByteArray(), false);
                    }
                })
            );
    }

    private void OnDestroy() {
        BluetoothDeviceDropdown.OnUserSelectedDevice -= PairAndConnect;
    }

    void OnDisable() {
        Debug.Log("Disabling BLE Manager");
        StopDeviceScan();
        // Each slot's IsConnected and dictionary entry are updated later, by the connection
        // callback.
        foreach (var bleDevice in s_bleDevices) {
            Debug.Log("Disconnecting device " + bleDevice.name + "-" + bleDevice.Id);
            DisconnectDevice(bleDevice.Uuid);
        }
        // Cleared, not disposed, so enabling again subscribes anew.
        _subscriptions.Clear();
        // Deactivating stops the queue's coroutine, so the next queued call starts it anew.
        _isProcessing = false;
    }

    // Callback from BluetoothDeviceDropdown when a specific glove is selected to be paired and connected
    private void PairAndConnect(RealityGloveState realityGloveState) {
        // Every glove of the same hand, plus the selected one, is marked unpaired first, so at
        // most one glove per hand stays paired.
        UnpairGlovesWithSameIdOrHandedness(realityGloveState);
        Debug.Log($"Setting paired device to {realityGloveState}");
        realityGloveState.IsPaired = true;
        // The indexer adds the glove if it is new and replaces it otherwise.
        RealityGloves.Value[realityGloveState.Uuid] = realityGloveState;
        RealityGloves.OnNext(RealityGloves.Value);

        // Rebinds the slot for this hand to the new address before connecting, because
        // ConnectToDevice only connects slots whose Uuid matches. A connected slot is freed at
        // once: the native disconnect callback comes later and no longer matches the slot.
        s_bleDevices.Where(x => x.Handedness == realityGloveState.Handedness).ToList().ForEach(x => {
            if (x.IsConnected) {
                DisconnectDevice(x.Uuid);
                x.OnDisconnect();
                RealityGloves.Value[x.Uuid].IsConnected = false;
            }
            x.AdvertisingName = realityGloveState.Name;
            x.Uuid = realityGloveState.Uuid;
            ConnectToDevice(realityGloveState);
        });
        // Runs after the dictionary holds the final paired flags, because only gloves with
        // IsPaired set are written.
        PersistPairedDevices();
    }

    private void UnpairGlovesWithSameIdOrHandedness(RealityGloveState incompatible) {
        // The set removes duplicates, so the selected glove's address is visited once even if it
        // is already listed for that hand. Each address must be a key in the dictionary, or the
        // indexer below throws KeyNotFoundException.
        var existingGlovesToUnpair = RealityGloves.Value.Where(kvp => kvp.Value.Handedness == incompatible.Handedness).Select(kvp => kvp.Key).ToHashSet();
        existingGlovesToUnpair.Add(incompatible.Uuid);
        Debug.Log("Unpairing " + string.Join(",", existingGlovesToUnpair));
        foreach (var unpair in existingGlovesToUnpair)
        {
            var state = RealityGloves.Value[unpair];
            state.IsPaired = false;
            RealityGloves.Value[unpair] = state;
            Debug.Log($"Unpaired {state}");
            // Publishes once per unpaired glove, so subscribers can see several notifications for
            // a single pairing.
            RealityGloves.OnNext(RealityGloves.Value);
        }
    }

    private void PersistPairedDevices() {
        // Writes a JSON array of paired gloves only, which is the form Awake reads back.
        var serialized = JsonConvert.SerializeObject(RealityGloves.Value.Values.Where(x => x.IsPaired).ToList());
        Debug.Log("Persisted paired devices: " + serialized);
        PlayerPrefs.SetString(PlayerPrefKeys.BlePairedDevices, serialized);
    }

    /// <summary>
    /// True only when both slots report connected.
    /// </summary>
    static bool AllDevicesConnected() {
        foreach (var bleDevice in s_bleDevices) {
            if (!bleDevice.IsConnected) return false;
        }
        return true;
    }

    /// <summary>
    /// Both calls are no-ops when scanning is already in the requested state.
    /// </summary>
    static void UpdateScanStatus() {
        if (AllDevicesConnected()) {
            StopDeviceScan();
        }
        else {
            StartDeviceScan();
        }
    }

    // Receiving data
    void ReadDeviceData() {
        // Loops until PollData reports nothing pending, so every queued packet is handled in the
        // same frame.
        while (BleApi.PollData(out BleApi.BLEData res, false)) {
            foreach (var dev in s_bleDevices) {
                if (dev.Uuid == res.deviceId) {
                    // The native buffer is trimmed to its reported size before the device parses
                    // it.
                    dev.OnReceive(res.serviceUuid, res.characteristicUuid, CreateSubset(res.buf, 0, res.size));

                    if (!RealityGloves.Value.ContainsKey(dev.Uuid)) {
                        Debug.LogError($"Inconsistent state. {dev.Uuid} not in RealityGloves {string.Join(",", RealityGloves.Value.Values)}");
                    }
                    else if (dev.BatteryPercent != RealityGloves.Value[dev.Uuid].BatteryPercent) {
                        RealityGloves.Value[dev.Uuid].BatteryPercent = dev.BatteryPercent;
                        RealityGloves.OnNext(RealityGloves.Value);
                    }
                }
            }
        }
    }

    void LogDllErrors() {
        BleApi.GetError(out BleApi.ErrorMessage res);
        // The native call fills msg every frame; only a non-empty message is logged.
        if (res.msg.Length > 0)
        {
            Debug.LogError(res.msg);
        }
    }

    void Update() {
        ReadDeviceData();
        LogDllErrors();
    }

    private void OnApplicationQuit() {
        foreach (var bleDevice in s_bleDevices) {
            if (bleDevice.IsConnected) {
                BleApi.DisconnectDevice(bleDevice.Uuid, false);
            }
            // A zeroed Uuid stops the slot from matching device ids in later lookups before the
            // native API shuts down.
            bleDevice.Uuid = 0;
        }
        BleQuit();
    }

    void BleQuit() {
        Debug.Log("BleApi.Quit");
        BleApi.Quit();
    }

    /// <summary>
    /// Only the slot whose Uuid equals deviceId is updated. Every state other than CONNECTED counts
    /// as a disconnect. The posted work indexes RealityGloves.Value[deviceId], so that address must
    /// already be a key, or the action throws on the main thread.
    /// </summary>
    static void OnConnectionUpdateCallback(ulong deviceId, BleApi.ConnectionState result) {
        Debug.Log($"On connection callback {result}");
        foreach (var bleDevice in s_bleDevices) {
            if (bleDevice.Uuid == deviceId) {
                if (result == BleApi.ConnectionState.CONNECTED) {
                    Main.MainContext.Post(_ => {
                        bleDevice.OnConnect(deviceId);
                        RealityGloves.Value[deviceId].IsConnected = true;
                        RealityGloves.OnNext(RealityGloves.Value);
                        UpdateScanStatus();
                    }, null);
                }
                else {
                    Main.MainContext.Post(_ => {
                        bleDevice.OnDisconnect();
                        RealityGloves.Value[deviceId].IsConnected = false;
                        RealityGloves.OnNext(RealityGloves.Value);
                        UpdateScanStatus();
                    }, null);
                }
            }
        }
    }

    // Called by user after selecting device to connect to from dropdown
    private static void ConnectToDevice(RealityGloveState device) {
        // Does nothing if no slot holds this Uuid or the slot is already connected.
        foreach (var bleDevice in s_bleDevices) {
            if (bleDevice.Uuid == device.Uuid && !bleDevice.IsConnected) {
                BleApi.ConnectDevice(device.Uuid, OnConnectionUpdateCallback);
            }
        }
    }

    public void DisconnectDevice(ulong uuid) {
        Debug.Log($"Disconnecting {uuid}");
        BleApi.DisconnectDevice(uuid, true);
    }

    static void OnAdvertisementReceivedCallback(IntPtr mDeviceName, short rssi, ulong deviceId) {

        // The native name is read as a UTF-16 string. Names without "Reality" are dropped before
        // any main-thread work is queued.
        var deviceName = Marshal.PtrToStringUni(mDeviceName);
        if (!deviceName.Contains("Reality")) return;
        // Called off the main thread: the glove dictionary is read and changed on the main thread
        // only.
        Main.MainContext.Post(_ => {
            if (!RealityGloves.Value.ContainsKey(deviceId)) {
                // Id is the address in hex: deviceId 255 gives "0xFF".
                var state = new RealityGloveState(deviceName, deviceId, $"0x{deviceId:X}", rssi, GetHandednessFromName(deviceName));
                RealityGloves.Value[deviceId] = state;
                RealityGloves.OnNext(RealityGloves.Value);
            }
            else {
                var state = RealityGloves.Value[deviceId];
                // Republishes only when RSSI changes, since advertisements repeat often.
                if (state.Rssi != rssi) {
                    state.Rssi = rssi;
                    RealityGloves.Value[deviceId] = state;
                    RealityGloves.OnNext(RealityGloves.Value);
                }
            }

            var gloveState = RealityGloves.Value[deviceId];
            // Only a paired glove acts on slots of its hand. A free slot is rebound and connected.
            // A slot connected to another address is disconnected, and its disconnect callback
            // resumes scanning so this glove can connect on a later advertisement.
            s_bleDevices.Where(device => device.Handedness == gloveState.Handedness && gloveState.IsPaired).ToList().ForEach(device => {
                if (!device.IsConnected) {
                    device.AdvertisingName = gloveState.Name;
                    device.Uuid = gloveState.Uuid;
                    ConnectToDevice(gloveState);
                }
                else if (device.Uuid != gloveState.Uuid) {
                    device.Disconnect();
                }
            });
        }, null);
    }

    private static void StartDeviceScan() {
        if (!s_isScanning) {
            Debug.Log("Starting BLE scanning");
            s_isScanning = true;
            BleApi.StartDeviceScan(OnAdvertisementReceivedCallback);
        }
    }

    private static void StopDeviceScan() {
        if (s_isScanning) {
            Debug.Log("Stopping BLE scanning");
            s_isScanning = false;
            BleApi.StopDeviceScan();
        }
    }

    // Stop overloading the ble windows dll, sometimes freezes computer if too many functions added in quick succession
    private void EnqueueFunction(Action function) {
        // StartCoroutine runs ProcessQueue up to its first yield at once, which sets _isProcessing
        // before this returns, so calls made in the same frame do not start a second coroutine.
        _functionQueue.Enqueue(function);
        if (!_isProcessing) {
            StartCoroutine(ProcessQueue());
        }
    }

    private IEnumerator ProcessQueue() {
        _isProcessing = true;
        // Calls run 0.1 s apart. With three queued, they run at about 0, 0.1 and 0.2 s, and
        // _isProcessing clears near 0.3 s. Calls queued meanwhile join the same loop.
        while (_functionQueue.Count > 0) {
            var function = _functionQueue.Dequeue();
            function.Invoke();
            yield return new WaitForSeconds(0.1f);
        }
        _isProcessing = false;
    }

    /// <summary>
    /// Any other listener value queues nothing.
    /// </summary>
    public void Subscribe(ulong selectedDeviceId, string selectedServiceId, string selectedCharacteristicId, ListenerType listener) {
        if (listener == ListenerType.Notification) {
            EnqueueFunction(() => {
                BleApi.EnableCharacteristicNotification(selectedDeviceId, selectedServiceId, selectedCharacteristicId, false);
            });
        }
        else if (listener == ListenerType.Indication) {
            EnqueueFunction(() => {
                BleApi.EnableCharacteristicIndication(selectedDeviceId, selectedServiceId, selectedCharacteristicId, false);
            });
        }
    }

    public void Read(ulong selectedDeviceId, string selectedServiceId, string selectedCharacteristicId) {
        var data = new BleApi.BLEData {
            deviceId = selectedDeviceId,
            serviceUuid = selectedServiceId,
            characteristicUuid = selectedCharacteristicId
        };
        // The data struct is captured by the closure and passed by ref when the queued call
        // finally runs.
        EnqueueFunction(() => {
            BleApi.ReadCharacteristic(ref data, false);
        });
    }

    private bool IsConnected(ulong deviceUuid) {
        foreach (var bleDevice in s_bleDevices) {
            {
                // The first slot with this Uuid decides; an unknown Uuid counts as not connected.
                if (bleDevice.Uuid == deviceUuid) {
                    return bleDevice.IsConnected;
                }
            }
        }
        return false;
    }

    // For the purpose of granular control over data payload,
    // this function write exactly the "size" bytes from "payload".
    public void Write(ulong deviceUuid, string serviceUuid, string characteristicUuid, byte[] payload, bool withResponse) {
        // Writes to an unknown or disconnected device are dropped without error.
        if (!IsConnected(deviceUuid)) {
            return;
        }
        var data = new BleApi.BLEData {
            buf = new byte[512],
            size = (short)payload.Length,
            deviceId = deviceUuid,
            serviceUuid = serviceUuid,
            characteristicUuid = characteristicUuid
        };
        for (var i = 0; i < payload.Length; ++i) {
            data.buf[i] = payload[i];
        }
        BleApi.WriteCharacteristic(data, withResponse, false);
    }

    private static Handedness GetHandednessFromName(string deviceName) {
        // "(L)" is tested first, so a name containing both markers gives LEFT. A name with neither
        // gives UNKNOWN.
        if (deviceName.Contains("(L)")) {
            return Handedness.LEFT;
        }

        if (deviceName.Contains("(R)")) {
            return Handedness.RIGHT;
        }

        Debug.LogWarning("Could not extract glove handedness from " + deviceName);
        return Handedness.UNKNOWN;
    }
}
