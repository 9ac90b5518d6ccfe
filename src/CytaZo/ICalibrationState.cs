/*
 * Gives each glove's calibration, whether it has one, and a change event.
 */
using System;

namespace CytaZo
{
    public interface ICalibrationState
    {
        event Action<Calibration> OnStateChanged;

        Calibration GetCalibrationState(ProfileGlove glove);

        bool HasCalibrationState(ProfileGlove glove);
    }
}
