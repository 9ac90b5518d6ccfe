/*
 * Stores one Calibration per glove in a list searched by glove equality, and reports every set
 * through OnStateChanged. CalibrationManager builds it from restored entries and serialises only
 * its calibrated subset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

namespace CytaZo
{
    [Serializable]
    public class CalibrationState : ICalibrationState
    {
        /// <summary>
        /// JsonProperty lets Newtonsoft serialise this private field.
        /// </summary>
        [JsonProperty]
        private readonly List<GloveCalibrationPair> _calibrationStates;

        public event Action<Calibration> OnStateChanged;

        public CalibrationState(List<GloveCalibrationPair> restoredCalibratedStates)
        {
            // The caller's list is kept, not copied, so both refer to the same entries.
            _calibrationStates = restoredCalibratedStates;
            if (OnStateChanged != null)
            {
                // Notify of initial state
                _calibrationStates.ForEach(x => OnStateChanged(x.Calibration));
            }
        }

        /// <summary>
        /// Throws instead of returning null, so callers use HasCalibrationState first when a glove
        /// may be new.
        /// </summary>
        public Calibration GetCalibrationState(ProfileGlove glove)
        {
            var state = _calibrationStates.Find(x => x.Glove == glove) ??
                        throw new Exception($"Cannot find calibration for {glove}");

            return state.Calibration;
        }

        public void SetCalibrationState(ProfileGlove glove, Calibration state)
        {
            // An unknown glove gets a new pair; a known one has the Calibration in its pair
            // replaced. In both cases OnStateChanged fires, even when the same object is set
            // again.
            var index = _calibrationStates.FindIndex(x => x.Glove == glove);
            if (index == -1)
            {
                Debug.Log($"Adding calibration for glove: {glove}");
                _calibrationStates.Add(new GloveCalibrationPair(glove, state));
            }
            else
            {
                _calibrationStates[index].Calibration = state;
            }

            OnStateChanged?.Invoke(state);
        }

        public bool HasCalibrationState(ProfileGlove glove)
        {
            if (_calibrationStates == null)
            {
                return false;
            }
            
            return _calibrationStates.FindIndex(x => x.Glove == glove) != -1;
        }

        public List<GloveCalibrationPair> GetCalibratedStates()
        {
            return _calibrationStates?.Where(x => x.Calibration.Status == CalibrationStatus.Calibrated).ToList();
        }
    }
}
