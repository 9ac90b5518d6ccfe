/*
 * Calibration stages: none yet, under way, and finished.
 */
namespace CytaZo
{
    public enum CalibrationStatus
    {
        Uncalibrated,
        Calibrating,
        Calibrated
    }
}
