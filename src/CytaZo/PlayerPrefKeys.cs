/*
 * The key names under which settings and first-run answers are stored in PlayerPrefs, so all
 * readers and writers use the same names.
 */
namespace CytaZo
{
    public static class PlayerPrefKeys
    {
        public const string BlePairedDevices = "BlePairedDevices";
        public const string Calibrations = "Calibrations";
        /// <summary>
        /// MainScreen reads this key and AcknowledgedAnalytics with a default of 0, and shows the
        /// window until the stored value is 1.
        /// </summary>
        public const string AcknowledgedEULA = "AcknowledgedEULA";
        public const string AcknowledgedAnalytics = "AcknowledgedAnalytics";
        public const string AnalyticsOptIn = "AnalyticsOptIn";
        public const string ConnectionType = "ConnectionType";
        public const string OpenXrLocationLeft = "OpenXrLocationLeft";
        public const string OpenXrLocationRight = "OpenXrLocationRight";
        public const string OpenXrSourceLeft = "OpenXrSourceLeft";
        public const string OpenXrSourceRight = "OpenXrSourceRight";
        public const string OpenXrOffsetsLeft = "OpenXrOffsetsLeft";
        public const string OpenXrOffsetsRight = "OpenXrOffsetsRight";
    }
}
