/*
 * Gathers glove sensor samples from two sources into one stream and splits it per ProfileGlove.
 * Samples come from OpenSDKReceiver.SensorData and from the two BLE gloves, which are polled on a
 * fixed 60 Hz tick in Update. When a glove appears for the first time, a Subject is created for it
 * and the whole map of per-glove observables is republished on SensorDataByGlove. ActiveGloves is
 * then derived from that map's keys. OnDisable tears down both subscriptions and clears the map.
 */
using System.Collections.Generic;
using System.Linq;
using R3;
using UnityEngine;

namespace CytaZo
{
    public class GloveManager : MonoBehaviour
    {
        public const int MAX_GLOVES_SUPPORTED = 2;

        [SerializeField] public BleManager _bleManager;

        CompositeDisposable _subscriptions = new CompositeDisposable();

        static readonly Subject<GloveSensorData> SensorDataInternal = new Subject<GloveSensorData>();
        static readonly Dictionary<ProfileGlove, Subject<GloveSensorData>> ProfileGloveSensorDataInternal = new Dictionary<ProfileGlove, Subject<GloveSensorData>>();

        /// <summary>
        /// A buffer of one means a late subscriber immediately receives the latest map.
        /// </summary>
        public static readonly ReplaySubject<Dictionary<ProfileGlove, Observable<GloveSensorData>>> SensorDataByGlove = new ReplaySubject<Dictionary<ProfileGlove, Observable<GloveSensorData>>>(bufferSize: 1);
        public static BehaviorSubject<List<ProfileGlove>> ActiveGloves = new BehaviorSubject<List<ProfileGlove>>(new List<ProfileGlove>());

        void OnEnable()
        {
            _subscriptions = new CompositeDisposable();
            SensorDataByGlove
                .Select(x => x.Keys.ToList())
                .Do(x =>
                {
                    Debug.Log($"Active Gloves: [{string.Join(",", x)}]");
                    // Exceeding the limit is only logged; the extra glove is still added and
                    // published.
                    if (x.Count > MAX_GLOVES_SUPPORTED)
                    {
                        Debug.LogError($"More than {MAX_GLOVES_SUPPORTED} profile gloves detected: {string.Join(",", x)}, this may lead to unexpected behaviour.");
                    }
                })
                .Subscribe(x => ActiveGloves.OnNext(x))
                .AddTo(_subscriptions);

            Observable.Merge(OpenSDKReceiver.SensorData, SensorDataInternal)
                .Subscribe(x =>
                {
                    if (!ProfileGloveSensorDataInternal.ContainsKey(x.ProfileGlove))
                    {
                        ProfileGloveSensorDataInternal[x.ProfileGlove] = new Subject<GloveSensorData>();
                        Debug.Log($"New glove detected: {x.ProfileGlove}");
                        // The map is published before the sample is forwarded, so a subscriber
                        // that attaches to the new glove's observable during this call also
                        // receives this first sample.
                        SensorDataByGlove.OnNext(
                            ProfileGloveSensorDataInternal.ToDictionary(kvp => kvp.Key,
                                kvp => kvp.Value.AsObservable().Share()));
                    }

                    ProfileGloveSensorDataInternal[x.ProfileGlove].OnNext(x);
                })
                .AddTo(_subscriptions);
        }

        void OnDisable()
        {
            _subscriptions.Dispose();
            ProfileGloveSensorDataInternal.Clear();
            // Because the replay buffer holds this empty map, subscribers that attach after a
            // disable see no gloves rather than stale observables.
            SensorDataByGlove.OnNext(new Dictionary<ProfileGlove, Observable<GloveSensorData>>());
        }

        void Update()
        {
            // Fixed-step accumulator. With a deltaTime of 0.04 s, the loop runs twice at about
            // 0.0167 s each and carries about 0.0067 s over, so a long frame emits several
            // samples.
            _timeInSeconds += Time.deltaTime;
            while (_timeInSeconds >= _intervalInSeconds)
            {
                _timeInSeconds -= _intervalInSeconds;
                UpdateRealityGloves();
            }
        }

        int _bleTimecode;
        float _timeInSeconds;
        readonly float _intervalInSeconds = 1f / 60f;

        const int DEFAULT_PERFORMER_ID = 0;
        const int HARDCODED_GLOVE_SIZE = 0;

        void UpdateRealityGloves()
        {
            if (!_bleManager.isActiveAndEnabled)
            {
                return;
            }

            // One timecode per tick, shared by the left and right samples of that tick.
            _bleTimecode++;
            EmitRealitySensorData(_bleManager.LeftGlove);
            EmitRealitySensorData(_bleManager.RightGlove);
        }

        void EmitRealitySensorData(RealityDevice glove)
        {
            // Skips gloves that are disconnected or whose capacitance report has the wrong length
            // for the REALITY revision.
            if (!glove.IsConnected || glove.CapacitanceReport.Length != GloveInformation.RevisionSensorCount[GloveRevision.REALITY])
            {
                return;
            }

            var orientation = new GloveOrientation(glove.OrientationReport, glove.AccelerometerReport, glove.GyroscopeReport);
            var sensorValues = new GloveSensorData(ProfileGlove.Build(DEFAULT_PERFORMER_ID, glove.Handedness, glove.AdvertisingName, GloveRevision.REALITY), _bleTimecode, HARDCODED_GLOVE_SIZE, glove.CapacitanceReport, orientation);
            SensorDataInternal.OnNext(sensorValues);
        }
    }
}
