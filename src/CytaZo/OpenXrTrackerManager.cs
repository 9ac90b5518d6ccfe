/*
 * Keeps per-hand OpenXR tracker settings (location, source, offsets and calibration status) in
 * static BehaviorSubjects that other classes read through GetState. Awake restores saved values
 * from PlayerPrefs. While the component is enabled, updates from OpenXrOscServer (observed on
 * Main.MainContext) and from OpenXrTrackerOptions pass through Update methods that publish and
 * persist them. Every change goes through SetTrackerState, which pushes a whole new immutable
 * state built from the given fields and the existing ones. Calibration is a per-frame progress
 * stream that ends after five seconds or on cancel.
 */
using UnityEngine;
using R3;
using System.Collections.Generic;
using System;

namespace CytaZo
{
    /// <summary>
    /// Immutable, so a change means pushing a new value; the OSC client compares selected fields to
    /// detect what changed.
    /// </summary>
    public readonly struct OpenXrTrackerState
    {
        public Handedness Handedness { get; }
        public OpenXrTrackerLocation TrackerLocation { get; }
        public OpenXrTrackerSource TrackerSource { get; }
        public OffsetData Offsets { get; }
        public bool IsCalibrating { get; }
        public float CalibrationProgress { get; }

        /// <summary>
        /// No offsets (null) means none calibrated yet: zero position and identity rotation.
        /// </summary>
        public OpenXrTrackerState(Handedness handedness, OpenXrTrackerLocation trackerLocation, OpenXrTrackerSource trackerSource,
            OffsetData? offsets, bool isCalibrating, float calibrationProgress)
        {
            Handedness = handedness;
            TrackerLocation = trackerLocation;
            TrackerSource = trackerSource;
            Offsets = offsets ?? new OffsetData(Vector3.zero, Quaternion.identity);
            IsCalibrating = isCalibrating;
            CalibrationProgress = calibrationProgress;
        }
    }

    /// <summary>
    /// Public fields, because JsonUtility, used to persist offsets in PlayerPrefs, serializes
    /// public fields.
    /// </summary>
    public struct OffsetData
    {
        public Vector3 Position;
        public Quaternion Rotation;

        public OffsetData(Vector3 positionOffset, Quaternion rotationOffset) : this()
        {
            Position = positionOffset;
            Rotation = rotationOffset;
        }
    }

    public class OpenXrTrackerManager : MonoBehaviour
    {
        private CompositeDisposable _subscriptions;
        /// <summary>
        /// Static, so the state is shared by all instances and outlives this component. Only LEFT
        /// and RIGHT are keys, and GetState with any other hand throws KeyNotFoundException. Seeded
        /// with palm location, controller source, zero offsets and no calibration.
        /// </summary>
        private static readonly Dictionary<Handedness, BehaviorSubject<OpenXrTrackerState>> State =
            new()
            {
                {
                    Handedness.LEFT, new BehaviorSubject<OpenXrTrackerState>(new OpenXrTrackerState(
                        Handedness.LEFT,
                        OpenXrTrackerLocation.PALM,
                        OpenXrTrackerSource.CONTROLLER,
                        null,
                        false,
                        0
                    ))
                },
                {
                    Handedness.RIGHT, new BehaviorSubject<OpenXrTrackerState>(new OpenXrTrackerState(
                        Handedness.RIGHT,
                        OpenXrTrackerLocation.PALM,
                        OpenXrTrackerSource.CONTROLLER,
                        null,
                        false,
                        0
                    ))
                }
            };

        /// <summary>
        /// Milliseconds, because elapsed time is accumulated as Time.deltaTime × 1000.
        /// </summary>
        private const float CALIBRATION_TIME = 5000f; // 5 seconds in milliseconds
        /// <summary>
        /// Carries the hand to cancel; each calibration stream reacts only to its own hand.
        /// </summary>
        private readonly Subject<Handedness> _cancelCalibration = new();
        private AudioClip _startCalibrationSound;
        private AudioClip _endCalibrationSound;
        public static BehaviorSubject<OpenXrTrackerState> GetState(Handedness h) => State[h];

        private void Awake()
        {
            _startCalibrationSound = AudioManager.GetOrLoadAudioClip("Sounds/CalibrationStart");
            _endCalibrationSound = AudioManager.GetOrLoadAudioClip("Sounds/CalibrationEnd");
            LoadTrackerState(Handedness.LEFT);
            LoadTrackerState(Handedness.RIGHT);
        }

        /// <summary>
        /// Load tracker locations, offsets, and sources from player prefs.
        /// </summary>
        /// <param name="handedness"></param>
        private void LoadTrackerState(Handedness handedness)
        {
            var locationKey = handedness == Handedness.LEFT ? PlayerPrefKeys.OpenXrLocationLeft : PlayerPrefKeys.OpenXrLocationRight;
            var sourceKey = handedness == Handedness.LEFT ? PlayerPrefKeys.OpenXrSourceLeft : PlayerPrefKeys.OpenXrSourceRight;
            var offsetsKey = handedness == Handedness.LEFT ? PlayerPrefKeys.OpenXrOffsetsLeft : PlayerPrefKeys.OpenXrOffsetsRight;

            // -1 is the default for a missing key; only values that Enum.IsDefined accepts are
            // loaded.
            int savedLocation = PlayerPrefs.GetInt(locationKey, -1);
            int savedSource = PlayerPrefs.GetInt(sourceKey, -1);
            // GetString returns an empty string for a missing key, which the IsNullOrEmpty check
            // skips.
            string savedOffsets = PlayerPrefs.GetString(offsetsKey);

            OpenXrTrackerLocation? loadedLocation = null;
            OpenXrTrackerSource? loadedSource = null;
            OffsetData? loadedOffsets = null;

            if (Enum.IsDefined(typeof(OpenXrTrackerLocation), savedLocation))
            {
                loadedLocation = (OpenXrTrackerLocation)savedLocation;
            }

            if (Enum.IsDefined(typeof(OpenXrTrackerSource), savedSource))
            {
                loadedSource = (OpenXrTrackerSource)savedSource;
            }

            if (!string.IsNullOrEmpty(savedOffsets))
            {
                // Malformed JSON makes JsonUtility throw; the error is logged and the offsets keep
                // their current value.
                try
                {
                    loadedOffsets = JsonUtility.FromJson<OffsetData>(savedOffsets);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Could not parse offsets from player prefs: {savedOffsets}. Error: {e}");
                }
            }

            // SetTrackerState throws when given nothing, hence this check. Fields that were not
            // loaded keep their current values: for example, with only a saved location, source
            // and offsets remain as seeded.
            if (loadedOffsets != null || loadedLocation != null || loadedSource != null)
            {
                SetTrackerState(handedness,
                    location: loadedLocation,
                    source: loadedSource,
                    offsetData: loadedOffsets
                );
            }
        }

        private void OnEnable()
        {
            // OSC server subjects are observed on Main.MainContext; OpenXrTrackerOptions updates
            // are handled on whatever thread emits them.
            _subscriptions = new CompositeDisposable
            {
                OpenXrOscServer.OffsetsUpdated.ObserveOn(Main.MainContext).Subscribe(offsetUpdate =>
                {
                    UpdateTrackerOffsets(offsetUpdate.handedness, offsetUpdate.offsetData);
                }),
                OpenXrOscServer.LocationUpdated.ObserveOn(Main.MainContext).Subscribe(locationUpdate =>
                    {
                        UpdateTrackerLocation(locationUpdate.handedness, locationUpdate.location);
                    }),
                OpenXrOscServer.SourceUpdated.ObserveOn(Main.MainContext).Subscribe(sourceUpdate =>
                {
                    UpdateTrackerSource(sourceUpdate.handedness, sourceUpdate.source);
                }),
                OpenXrTrackerOptions.LocationUpdated.Subscribe(locationUpdate =>
                {
                    UpdateTrackerLocation(locationUpdate.handedness, locationUpdate.location);
                }),
                OpenXrTrackerOptions.SourceUpdated.Subscribe(sourceUpdate =>
                {
                    UpdateTrackerSource(sourceUpdate.handedness, sourceUpdate.source);
                })
            };

            // Plain events, removed again in OnDisable so a disabled component ignores calibration
            // requests.
            OpenXrTrackerOptions.StartCalibration += StartCalibration;
            OpenXrTrackerOptions.CancelCalibration += CancelCalibration;
        }

        private void OnDisable()
        {
            // A running calibration is cancelled first, so it ends and clears its flag.
            foreach (var handedness in Constants.BOTH_HANDS) CancelCalibration(handedness);
            // Also disposes the calibration streams added by StartCalibration; OnEnable builds a
            // fresh composite.
            _subscriptions?.Dispose();

            OpenXrTrackerOptions.StartCalibration -= StartCalibration;
            OpenXrTrackerOptions.CancelCalibration -= CancelCalibration;
        }

        private void OnDestroy()
        {
            foreach (var handedness in Constants.BOTH_HANDS)
            {
                // Resets the shared static state to its seed values so it does not keep this
                // instance's settings. PlayerPrefs are untouched, so a later Awake restores the
                // saved values.
                State[handedness].OnNext(new OpenXrTrackerState(
                        handedness,
                        OpenXrTrackerLocation.PALM,
                        OpenXrTrackerSource.CONTROLLER,
                        null,
                        false,
                        0f
                ));
            }
        }

        public void StartCalibration(Handedness handedness)
        {
            // Rejects a second start for a hand whose state already shows calibration.
            if (State[handedness].Value.IsCalibrating)
            {
                Debug.LogError($"Tried to calibrate {handedness} XR tracker but was already calibrating");
                return;
            }

            Debug.Log($"Calibrating XR tracker for {handedness}");
            AudioManager.PlayAudio.OnNext(_startCalibrationSound);

            // EveryUpdate ticks once per frame and Scan sums elapsed milliseconds. TakeWhile
            // completes on the first frame past CALIBRATION_TIME without emitting it, and progress
            // is elapsed / 5000 × 100. At 60 fps each frame adds about 16.7 ms, so progress climbs
            // about 0.33 per frame for roughly 300 frames. DistinctUntilChanged skips repeats from
            // zero-length frames. TakeUntil sits before Scan, so a cancel ends the stream at once.
            // Both cancellation and timeout reach onCompleted, which clears the flag and resets
            // progress.
            _subscriptions.Add(Observable.EveryUpdate()
                .TakeUntil(_cancelCalibration.Where(h => h == handedness))
                .Scan(new { elapsed = 0f }, (acc, _) => new
                {
                    elapsed = acc.elapsed + (Time.deltaTime * 1000)
                })
                .Select(x => x.elapsed)
                .TakeWhile(ms => ms <= CALIBRATION_TIME) // Ensure calibration period is CALIBRATION_TIME
                .Select(ms => ms / CALIBRATION_TIME * 100)
                .DistinctUntilChanged()
                .Subscribe(x => SetTrackerState(handedness, isCalibrating: true, calibrationProgress: x),
                        onCompleted: _ =>
                        {
                            Debug.Log($"Ending XR tracker calibration for {handedness}");
                            AudioManager.PlayAudio.OnNext(_endCalibrationSound);
                            SetTrackerState(handedness, isCalibrating: false, calibrationProgress: 0);
                        }));
        }

        public void CancelCalibration(Handedness handedness)
        {
            // Without a running calibration for that hand, the signal has no effect.
            _cancelCalibration.OnNext(handedness);
        }

        private void UpdateTrackerOffsets(Handedness h, OffsetData offsets)
        {
            SetTrackerState(h, offsetData: offsets);
            // Published first, then persisted as JSON under the per-hand key that LoadTrackerState
            // reads.
            PlayerPrefs.SetString(h == Handedness.LEFT ? PlayerPrefKeys.OpenXrOffsetsLeft : PlayerPrefKeys.OpenXrOffsetsRight, JsonUtility.ToJson(offsets));
        }

        public void UpdateTrackerLocation(Handedness h, OpenXrTrackerLocation location)
        {
            SetTrackerState(h, location: location);
            // Stored as the enum's int value, which LoadTrackerState validates with Enum.IsDefined
            // on reload.
            PlayerPrefs.SetInt(h == Handedness.LEFT ? PlayerPrefKeys.OpenXrLocationLeft : PlayerPrefKeys.OpenXrLocationRight, (int)location);
        }

        public void UpdateTrackerSource(Handedness h, OpenXrTrackerSource source)
        {
            SetTrackerState(h, source: source);
            PlayerPrefs.SetInt(h == Handedness.LEFT ? PlayerPrefKeys.OpenXrSourceLeft : PlayerPrefKeys.OpenXrSourceRight, (int)source);
        }

        /// <summary>
        /// A null argument means keep the current value. Example: SetTrackerState(LEFT,
        /// isCalibrating: true, calibrationProgress: 40) keeps location, source and offsets, and
        /// pushes a new state even if nothing differs; OpenXrOscClient filters repeats with
        /// DistinctUntilChangedBy.
        /// </summary>
        private void SetTrackerState(
            Handedness h,
            OpenXrTrackerLocation? location = null,
            OpenXrTrackerSource? source = null,
            OffsetData? offsetData = null,
            bool? isCalibrating = null,
            float? calibrationProgress = null
        )
        {
            if (!State.TryGetValue(h, out var trackerState))
            {
                throw new Exception($"No OpenXrTrackerState for handedness {h}");
            }

            if (location == null && source == null && offsetData == null && isCalibrating == null && calibrationProgress == null)
            {
                throw new ArgumentException("At least one parameter must be provided to update the tracker state.");
            }

            var existing = trackerState.Value;
            trackerState.OnNext(new OpenXrTrackerState(
                    h,
                    location ?? existing.TrackerLocation,
                    source ?? existing.TrackerSource,
                    offsetData ?? existing.Offsets,
                    isCalibrating ?? existing.IsCalibrating,
                    calibrationProgress ?? existing.CalibrationProgress
            ));
        }
    }
}
