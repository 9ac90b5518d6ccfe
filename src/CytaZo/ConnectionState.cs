/*
 * Immutable connection snapshot built through static factories. IsConnected is derived from
 * CurrentState. Message holds the status text for Connecting, or the error for Disconnected, and
 * is null for Connected and for the parameterless Disconnected.
 */
namespace CytaZo
{
    public readonly struct ConnectionState
    {
        public bool IsConnected => CurrentState == ConnectionStatus.CONNECTED;

        public ConnectionStatus CurrentState { get; }

        public string Message { get; }

        /// <summary>
        /// The constructor is private, so outside code builds values through the factories below.
        /// </summary>
        private ConnectionState(ConnectionStatus currentStatus, string message)
        {
            CurrentState = currentStatus;
            Message = message;
        }

        public static ConnectionState Connected()
        {
            return new ConnectionState(ConnectionStatus.CONNECTED, null);
        }

        public static ConnectionState Connecting(string status)
        {
            return new ConnectionState(ConnectionStatus.CONNECTING, status);
        }

        public static ConnectionState Disconnected(string errorMessage)
        {
            return new ConnectionState(ConnectionStatus.DISCONNECTED, errorMessage);
        }

        public static ConnectionState Disconnected()
        {
            return new ConnectionState(ConnectionStatus.DISCONNECTED, null);
        }

        public override string ToString()
        {
            return $"ConnectionStatus({CurrentState} {Message})";
        }
    }
}
