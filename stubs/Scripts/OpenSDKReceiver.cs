// Stands for the receiver of the glove maker's hand-tracking server (its OpenSDK client), which
// can't be had here. It publishes the GloveSensorData it is given (Publish), and
// HandEngineConnectionState reports a glove connected while that glove's data flows.
// Compiled into the scripts assembly because it uses the project's types.

using R3;

namespace CytaZo
{
    public static class OpenSDKReceiver
    {
        private static readonly Subject<GloveSensorData> SensorDataInternal = new();

        public static Observable<GloveSensorData> SensorData => SensorDataInternal;

        /// <summary>
        /// A frame as the server would send it.
        /// </summary>
        public static void Publish(GloveSensorData sensorData)
        {
            SensorDataInternal.OnNext(sensorData);
        }
    }

    public static class HandEngineConnectionState
    {
        /// <summary>
        /// A glove counts as connected until this many frames (a second at 60 fps) after its last
        /// data; counted in frames so the change arrives on the main thread.
        /// </summary>
        public const int DataTimeoutFrames = 60;

        public static readonly ConnectionState NoLeftGlove = ConnectionState.Disconnected("No Left Glove Detected");
        public static readonly ConnectionState NoRightGlove = ConnectionState.Disconnected("No Right Glove Detected");

        /// <summary>
        /// Starts with the hand's "no glove" state, then Connected while the glove's frames
        /// arrive and back to "no glove" when they stop.
        /// </summary>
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
