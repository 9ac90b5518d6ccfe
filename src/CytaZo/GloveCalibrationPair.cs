/*
 * Couples a glove with its Calibration; CalibrationState keeps a list of these, and Newtonsoft
 * serialises them.
 */
using System;

namespace CytaZo
{
    [Serializable]
    public class GloveCalibrationPair
    {
        public ProfileGlove Glove;
        public Calibration  Calibration;

        public GloveCalibrationPair(ProfileGlove glove, Calibration calibration)
        {
            Glove       = glove;
            Calibration = calibration;
        }
    }
}
