// Stands for the glove maker's OpenSDK client (hand-tracking server receiver): it publishes the
// GloveSensorData it is given; a glove counts as connected while its data flows.

using R3;

namespace CytaZo
{
    public static class OpenSDKReceiver
    {
        private static readonly Subject<GloveSensorData> SensorDataInternal = new();

        public static Observable<GloveSensorData> SensorData => SensorDataInternal;

        /// <summary>A frame as the server would send it.</summary>
        public static void Publish(GloveSensorData sensorData)
        {
            SensorDataInternal.OnNext(sensorData);
        }
    }

    public static class HandEngineConnectionState
    {
        /// <summary>Connected until this many frames after the last data (frames: the change comes on the main thread).</summary>
        public const int DataTimeoutFrames = 60;

        public static readonly ConnectionState NoLeftGlove = ConnectionState.Disconnected("No Left Glove Detected");
        public static readonly ConnectionState NoRightGlove = ConnectionState.Disconnected("No Right Glove Detected");

        /// <summary>"No glove", then Connected while the glove's frames arrive.</summary>
        public static Observable<ConnectionState> ConnectionStatusUpdates(ProfileGlove glove)
        {
            var noGlove = glove.Handedness == Handedness.LEFT ? NoLeftGlove : NoRightGlove;
            return OpenSDKReceiver.SensorData
                .Where(x => x.ProfileGlove == glove)
                .Select(_ => Observable.Return(ConnectionState.Connected())
                    .Concat(Observable.TimerFrame(DataTimeoutFrames).Select(_ => noGlove)))
                .Switch()
                .Prepend(noGlove)
                .DistinctUntilChanged();
        }
    }
}
