/*
 * Turns each glove's raw sensor stream into a calibrated, normalised stream and keeps each glove's
 * calibration across sessions. Awake restores finished calibrations from PlayerPrefs. OnEnable
 * subscribes to GloveManager.SensorDataByGlove, gives any new glove a Calibration, and builds a
 * chain for each glove that records ranges, smooths, holds frames back until that glove is
 * Calibrated, then scales them to 0..MaxNormalisedValue. StartCalibration, raised through
 * CalibrationContent, only resets a glove's state; the recording happens frame by frame in
 * RecordSensorRangesDuringCalibration. OnDestroy writes the calibrated entries back to PlayerPrefs
 * and, if the setting is on, to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using R3;
using UnityEngine;

namespace CytaZo
{
    public class CalibrationManager : MonoBehaviour
    {
        /// <summary>
        ///     Emits every frame after calibration has started until this many frames is hit
        /// </summary>
        public static int CountFramesRequiredForNormalisation = 7 * 60;

        /// <summary>
        ///     Normalised values will now be between 0 and this number
        /// </summary>
        public static readonly int MaxNormalisedValue = 1000;

        private readonly CompositeDisposable _subscriptions = new();

        /// <summary>
        /// Holds one Calibration per glove, and every stage of the chain and StartCalibration look
        /// gloves up here. GetCalibrationState throws for a glove not yet added, which is why
        /// OnEnable adds gloves before their frames are processed.
        /// </summary>
        public CalibrationState CalibrateState;

        /// <summary>
        /// SerializeField exposes it in the Unity inspector. OnEnable sets it to the same
        /// Calibration object CalibrateState holds for the left-hand glove; with two left-hand
        /// gloves, the one iterated last wins.
        /// </summary>
        [SerializeField] private Calibration _leftCalibration;

        [SerializeField] private Calibration _rightCalibration;

        [Header("Capacitances Smoothing")]
        [SerializeField] private float _smoothingFactor;
        [SerializeField] private int   _smoothingBufferSize;
        
        /// <summary>
        ///     Emits glove sensor data that has gone through processing i.e. normalisation, smoothing based on the calibration status.
        /// </summary>
        public static readonly ReplaySubject<Dictionary<ProfileGlove, Observable<GloveSensorDataProcessed>>>
            GloveSensorDataProcessed = new(1);

        /// <summary>
        /// Latest value from SettingsPanel.ShouldSaveTrainingData. Only OnDestroy reads it, so the
        /// setting at shutdown decides whether a file is written.
        /// </summary>
        private bool _shouldSaveCalibrationsToDisk;

        private void Awake()
        {
            // The "{}" default means nothing is stored. OnDestroy stores a JSON array of
            // GloveCalibrationPair; an empty list serialises as "[]", which deserialises to an
            // empty list.
            var calibrationsJson = PlayerPrefs.GetString(PlayerPrefKeys.Calibrations, "{}");
            var calibratedStates = new List<GloveCalibrationPair>();
            if (!string.IsNullOrEmpty(calibrationsJson) && calibrationsJson != "{}")
                try
                {
                    calibratedStates =
                        JsonConvert.DeserializeObject<List<GloveCalibrationPair>>(calibrationsJson);
                }
                catch (Exception ex)
                {
                    // On a parse failure calibratedStates keeps the empty list created above, so
                    // every glove starts Uncalibrated instead of Awake failing.
                    Debug.LogWarning(
                        $"Failed to deserialise calibrations with error {ex}\n Resetting calibrations.");
                }

            // Must exist before OnEnable, whose pipeline calls HasCalibrationState on it; Unity
            // calls Awake before OnEnable on the same component.
            CalibrateState = new CalibrationState(calibratedStates);
            Debug.Log($"Initialised CalibrationState from PlayerPrefs[{PlayerPrefKeys.Calibrations}]: [\n" +
                      $"{string.Join(",\n", CalibrateState.GetCalibratedStates().Select(x => x.Calibration))}\n]");
        }

        private void OnEnable()
        {
            // Each glove's stream gets this chain, in order: wrap the raw values, record ranges
            // while calibrating, smooth, pass only Calibrated frames, normalise. The recorder runs
            // before smoothing, when the frame holds only its RAW stage, so ranges come from
            // unsmoothed values. Where follows the recorder, so the frame that completes
            // calibration is itself normalised. Share lets several subscribers use one chain, so
            // the recorder runs once per frame.
            _subscriptions.Add(GloveManager.SensorDataByGlove
                .Do(x =>
                {
                    foreach (var (glove, _) in x)
                    {
                        // This Do runs on the dictionary before the per-glove chains are built.
                        // Every glove in it therefore has a Calibration before any stage calls
                        // GetCalibrationState, which throws for unknown gloves.
                        if (!CalibrateState.HasCalibrationState(glove))
                        {
                            Debug.Log($"Initialised calibration for: {glove}");
                            // A new glove starts Uncalibrated and produces no output until
                            // StartCalibration runs and enough frames arrive.
                            CalibrateState.SetCalibrationState(glove, new Calibration(glove));
                        }

                        switch (glove.Handedness)
                        {
                            case Handedness.LEFT:
                                _leftCalibration = CalibrateState.GetCalibrationState(glove);
                                break;
                            case Handedness.RIGHT:
                                _rightCalibration = CalibrateState.GetCalibrationState(glove);
                                break;
                        }
                    }
                })
                .Select(dict => dict.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value
                        .Select(c => new GloveSensorDataProcessed(
                            c.ProfileGlove, 
                            c.Timecode, 
                            c.GloveSize,
                            c.CapacitancesRaw,
                            c.GloveOrientation)
                        )
                        .Do(RecordSensorRangesDuringCalibration)
                        .SmoothCapacitancesWithExponentialWeights(_smoothingFactor, _smoothingBufferSize)
                        .Where(x => CalibrateState.GetCalibrationState(x.ProfileGlove).Status ==
                                    CalibrationStatus.Calibrated)
                        .Select(Normalize)
                        .Share()
                ))
                .Subscribe(x => GloveSensorDataProcessed.OnNext(x)));

            _subscriptions.Add(GloveSensorDataProcessed
                .MergeGloveEmissions()
                .Subscribe());

            // Cleanup removes this handler from the static event; without that, a disabled manager
            // would still receive calibration requests.
            CalibrationContent.StartCalibration += StartCalibration;
            _subscriptions.Add(SettingsPanel.ShouldSaveTrainingData.Subscribe(SetShouldSaveCalibrationsToDisk));
        }

        private void OnDisable()
        {
            Cleanup();
        }

        private void OnDestroy()
        {
            // Only Calibrated entries are saved, so a glove that is mid-calibration or never
            // calibrated at shutdown is not restored by the next Awake. Newtonsoft serialises
            // public fields, so each entry also carries every frame array in
            // Calibration.Capacitances.
            var calibratedStates = CalibrateState.GetCalibratedStates();
            Debug.Log(
                $"Persisting calibrations for [{string.Join(",", calibratedStates.Select(x => x.Glove).ToList())}]");
            var json = JsonConvert.SerializeObject(calibratedStates);
            PlayerPrefs.SetString(PlayerPrefKeys.Calibrations, json);
            if (_shouldSaveCalibrationsToDisk) PersistCalibrationsToDisk(json);
            // PlayerPrefs.Save writes the stored key to disk now instead of leaving it to Unity's
            // own save.
            PlayerPrefs.Save();
        }

        private void Cleanup()
        {
            CalibrationContent.StartCalibration -= StartCalibration;
            // Cleared, not disposed, so enabling again subscribes anew.
            _subscriptions.Clear();
            // The empty dictionary replaces the replayed value. Current and later subscribers then
            // see no gloves instead of streams whose upstream subscription was just cleared.
            GloveSensorDataProcessed.OnNext(new Dictionary<ProfileGlove, Observable<GloveSensorDataProcessed>>());
        }

        public void StartCalibration(ProfileGlove glove)
        {
            Debug.Log($"Starting calibration for {glove}");
            // Calibrations exist only for gloves restored in Awake or seen in a frame since
            // OnEnable; for any other glove this throws.
            if (!CalibrateState.HasCalibrationState(glove))
                throw new Exception($"No calibration state initialised for {glove}");

            var calibration = CalibrateState.GetCalibrationState(glove);
            switch (calibration.Status)
            {
                case CalibrationStatus.Calibrating:
                    throw new Exception($"Cannot start two calibrations at the same time for profile ${glove}");
                case CalibrationStatus.Uncalibrated:
                case CalibrationStatus.Calibrated:
                    // Setting Calibrating makes the Where step drop this glove's frames until
                    // recording finishes, so normalised output pauses during a recalibration. A
                    // null SensorRanges makes the next AddCapacitances seed the ranges from its
                    // own frame instead of widening the old ones.
                    calibration.Status = CalibrationStatus.Calibrating;
                    calibration.Progress = 0f;
                    calibration.Capacitances = new List<float[]>();
                    calibration.SensorRanges = null;
                    CalibrateState.SetCalibrationState(glove, calibration);
                    break;
                default:
                    throw new Exception($"Unhandled calibration status ${calibration.Status}");
            }
        }

        /// <summary>
        ///     normal = (x - min)/(max - min)
        /// </summary>
        /// <param name="capacitances"></param>
        /// <returns></returns>
        private GloveSensorDataProcessed Normalize(GloveSensorDataProcessed capacitances)
        {
            var state = CalibrateState.GetCalibrationState(capacitances.ProfileGlove);
            if (state.Status != CalibrationStatus.Calibrated)
                throw new Exception($"Cannot normalise when calibration status is {state.Status}");

            // SensorRanges must have at least as many entries as the frame has sensors, or the
            // indexing below throws.
            var normalized = new float[capacitances.Capacitances.Length];
            // Example: for range (10-30), a value of 25 gives (25-10)/(30-10)*1000 = 750. Nothing
            // clamps the result, so 35 gives 1250 and 5 gives -250.
            for (var idx = 0; idx < normalized.Length; idx++)
            {
                var range = state.SensorRanges[idx];
                // A sensor that never changed during calibration has Min equal to Max. This branch
                // gives 0 instead of dividing by zero, which would give NaN or infinity.
                if (range.Min == range.Max)
                    normalized[idx] = 0;
                else
                    normalized[idx] = (capacitances.Capacitances[idx] - range.Min) / (range.Max - range.Min) *
                                      MaxNormalisedValue;
            }

            // Appends the NORMALIZED stage to this frame's own list and returns the same object,
            // so its Capacitances now yields the normalised array while GetProcess can still reach
            // earlier stages.
            capacitances.AddProcessedCapacitances(
                new ProcessedCapacitances(CapacitancesProcess.NORMALIZED, normalized)
            );
            return capacitances;
        }

        /// <summary>
        ///     Starts the calibration when <see cref="StartCalibration" /> is called.
        ///     When enough frames (<see cref="CountFramesRequiredForNormalisation" />) have been incoming, the ranges are
        ///     calculated.
        /// </summary>
        private void RecordSensorRangesDuringCalibration(GloveSensorDataProcessed sensors)
        {
            var glove = sensors.ProfileGlove;
            var calibratedState = CalibrateState.GetCalibrationState(glove);
            switch (calibratedState.Status)
            {
                case CalibrationStatus.Uncalibrated:
                case CalibrationStatus.Calibrated:
                    break;
                case CalibrationStatus.Calibrating:
                    // At this point in the chain Capacitances is the RAW stage. The Calibration
                    // object is changed in place.
                    calibratedState.AddCapacitances(sensors.Capacitances);

                    // With the default of 420, the 420th recorded frame completes calibration.
                    if (calibratedState.Capacitances.Count >= CountFramesRequiredForNormalisation)
                    {
                        // Finished
                        calibratedState.Progress = 100;
                        // The Where step downstream now lets this same frame through to Normalize.
                        calibratedState.Status = CalibrationStatus.Calibrated;
                        Debug.Log($"Calibrated {sensors.ProfileGlove}");
                    }
                    else
                    {
                        // Example: 210 of 420 frames gives 210/420*100 = 50. Casting to float
                        // avoids integer division, which would give 0.
                        calibratedState.Progress =
                            (float)calibratedState.Capacitances.Count / CountFramesRequiredForNormalisation * 100;
                    }
                    
                    // Setting the same object again fires OnStateChanged, so listeners see each
                    // progress step.
                    CalibrateState.SetCalibrationState(glove, calibratedState);
                    break;
                default:
                    throw new Exception($"Unhandled calibration status {calibratedState.Status}");
            }
        }

        private void SetShouldSaveCalibrationsToDisk(bool shouldSave)
        {
            _shouldSaveCalibrationsToDisk = shouldSave;
            Debug.Log($"Should save calibrations to disk: {_shouldSaveCalibrationsToDisk}");
        }

        private void PersistCalibrationsToDisk(string calibrationsJson)
        {
            // Files go in a Calibrations folder under Application.persistentDataPath, which is
            // created if missing.
            var directory = Path.Combine(Application.persistentDataPath, "Calibrations");
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // The name is precise only to the minute, so two saves in the same minute use one path
            // and File.CreateText overwrites the earlier file.
            var path = Path.Combine(directory, $"Calibrations_{DateTime.Now:yyyy_MM_dd_Hmm}.json");
            // The using declaration disposes the writer when the method ends, which flushes and
            // closes the file.
            using var sw = File.CreateText(path);
            sw.WriteLine(calibrationsJson);
            Debug.Log($"Persisted calibrations at {path}");
        }
    }
}
