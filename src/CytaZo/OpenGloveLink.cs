/*
 * Connects to one hand's input named pipe, streams input packets to it and turns haptic packets
 * read back from it into events. The constructor starts an asynchronous connect with a timeout; on
 * success a background read loop starts, and each outcome is pushed into a reactive status that
 * moves from idle to connecting to connected or disconnected. Write serializes an InputData struct
 * into raw bytes per call, while parsed haptics reach a static subject shared by both hands
 * through Main.RunOnMainThread. Dispose cancels the read loop, closes the pipe and completes the
 * status stream.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using R3;
using UnityEngine;

namespace CytaZo
{
    public class OpenGloveLink : IDisposable
    {
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public static readonly Subject<HapticFeedback> HapticsUpdated = new Subject<HapticFeedback>();
        
        public static readonly string PipeVersion = "v3";
        
        private readonly NamedPipeClientStream _pipe;
        private readonly string _pipeName;
        private readonly Handedness _handedness;
        /// <summary>
        /// One shared instance, so repeated failed writes set an equal value and the distinct
        /// filter on Status drops the repeats.
        /// </summary>
        private static readonly ConnectionState DisconnectedFailedToConnect = ConnectionState.Disconnected(OpenGloveManager.DisconnectedFailedToConnect);
        public Observable<ConnectionState> Status;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ReactiveProperty<ConnectionState> _status = new(OpenGloveManager.IdleStatus);

        public OpenGloveLink(Handedness handedness)
        {
            // Consecutive equal states are filtered out, so listeners are notified only when the
            // state actually changes.
            Status = _status.AsObservable().DistinctUntilChanged();
            const PipeDirection direction = PipeDirection.In | PipeDirection.Out;
            const PipeOptions options = PipeOptions.Asynchronous;
           
            _handedness = handedness;
            var handednessAsString = handedness.ToOpenGloveString();
            // The name embeds PipeVersion and the hand, so each hand of each protocol version has
            // its own pipe on the local machine (".").
            _pipeName = $"vrapplication\\input\\glove\\{PipeVersion}\\{handednessAsString}";
            _pipe = new NamedPipeClientStream(".", _pipeName, direction, options);
            _cancellationTokenSource = new CancellationTokenSource();
            
            _status.Value = ConnectionState.Connecting(OpenGloveManager.Connecting);
            // Not awaited: the constructor returns while the connect is pending, and the status
            // stays Connecting until ConnectToPipeAsync decides it.
            ConnectToPipeAsync(_cancellationTokenSource.Token);
        }

        public void Write(InputData input)
        {
            // Writes while the pipe is not connected are dropped, not queued.
            if (!_pipe.IsConnected)
            {
                // While the connection is pending its outcome sets the status.
                if (_status.Value.CurrentState != ConnectionStatus.CONNECTING)
                    _status.Value = DisconnectedFailedToConnect;
                return;
            }
            try
            {
                // The packet is the unmanaged layout of the struct: it is marshalled into
                // temporary native memory and copied out, so the pipe receives exactly
                // Marshal.SizeOf(input) bytes per call.
                var size = Marshal.SizeOf(input);
                var packet = new byte[size];
                var ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(input, ptr, true);
                Marshal.Copy(ptr, packet, 0, size);
                Marshal.FreeHGlobal(ptr);
                
                _pipe.Write(packet, 0, size);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Failed to send data to OpenGlove {e}");
                _status.Value = DisconnectedFailedToConnect;
            }
        }
        
        /// <summary>
        /// Declared async void, so its exceptions would not reach the constructor; both failure
        /// kinds are caught and logged, and the result is decided only by IsConnected afterwards.
        /// </summary>
        private async void ConnectToPipeAsync(CancellationToken cancellationToken)
        {
            try
            {
                Debug.Log($"Connecting to {_handedness} hand pipe...");
                // Gives up after 5000 ms; a timeout lands in the general catch, leaving the pipe
                // unconnected and the status Disconnected.
                await _pipe.ConnectAsync(5000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Debug.Log("Connection attempt cancelled.");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Could not connect to OpenGloves on {_pipeName}: {e.Message}");
            }

            if (_pipe.IsConnected)
            {
                _status.Value = ConnectionState.Connected();
                Debug.Log($"Connected to OpenGloves. Can Write:{_pipe.CanWrite}. Can Read:{_pipe.CanRead}");
                // The read loop runs on the thread pool with the link's own token, so Dispose
                // stops it.
                Task.Run(() => ReadLoopAsync(_cancellationTokenSource.Token));
            }
            else
            {
                _status.Value = ConnectionState.Disconnected(OpenGloveManager.DisconnectedFailedToConnect);
                Debug.Log("Connection to OpenGloves failed");
            }
        }
        
        private async Task ReadLoopAsync(CancellationToken token)
        {
            // Every incoming packet is read as one fixed-size Output struct, sized by its
            // unmanaged layout.
            int expectedSize = Marshal.SizeOf<Output>();
            var buffer = new byte[expectedSize];

            while (!token.IsCancellationRequested && _pipe.IsConnected)
            {
                try
                {
                    // A packet may arrive in pieces: reads go on until it is whole or the pipe
                    // closes, and only a packet cut off by the close is dropped.
                    var bytesRead = 0;
                    int read;
                    while (bytesRead < expectedSize && (read = await _pipe.ReadAsync(buffer, bytesRead, expectedSize - bytesRead, token)) > 0)
                        bytesRead += read;
                    // A short count means a read returned 0; the outer condition then re-checks
                    // IsConnected before reading again.
                    if (bytesRead != expectedSize) continue;
                    if (!TryParseHapticFeedback(buffer, out var haptic)) continue;
                    
                    // The subject is fed from a callback handed to Main.RunOnMainThread rather
                    // than from this pool thread.
                    Main.RunOnMainThread(() => HapticsUpdated.OnNext(new HapticFeedback(_handedness, haptic.amplitude, haptic.duration)));
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error reading haptics from pipe ({_handedness}):\n{e.Message}");
                    // Any failure, including cancellation by Dispose, ends the loop for good; it
                    // is not restarted.
                    break;
                }
            }
        }

        /// <summary>
        /// Validates a deserialized Output and converts its haptic data: amplitude 0..1 is scaled
        /// to a byte and duration multiplied by 1000. For amplitude 0.5 and duration 0.25 the
        /// result is (127, 250), since 127.5 truncates to 127 in the cast.
        /// </summary>
        public static bool TryParseHapticFeedback(byte[] byteArray, out (byte amplitude, float duration) haptic)
        {
            // Assigned first so the out value is defined, as zeros, on every false return.
            haptic = new ValueTuple<byte, float>();
            
            var output = OutputDeserializer.Deserialize(byteArray);
            
            // Outputs of any other type are skipped without a warning.
            if (output.type != OutputDataType.Haptic) return false;
            if (output.data.haptic_data.amplitude is < 0 or > 1)
            {
                Debug.LogWarning($"Haptic Amplitude out of range (Should be: 0-1, is: {output.data.haptic_data.amplitude} )");
                return false;
            }
            if (output.data.haptic_data.duration < 0)
            {
                Debug.LogWarning($"Haptic Duration invalid (Should be: > 0, is: {output.data.haptic_data.duration} )");
                return false;
            }
            haptic = ((byte)(255 * output.data.haptic_data.amplitude), output.data.haptic_data.duration*1000);
            return true;
            
        }
        public void Dispose()
        {
            // Cancelling stops both a pending connect and the read loop before the pipe is closed.
            _cancellationTokenSource.Cancel();
            _pipe?.Dispose();
            // Completed, so the status subscribers are released and a late status of this link
            // reaches no one.
            _status.OnCompleted();
        }
    }
}
