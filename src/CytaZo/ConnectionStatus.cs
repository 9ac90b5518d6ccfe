/*
 * A link is connected, still connecting, or disconnected.
 */
namespace CytaZo
{
    public enum ConnectionStatus
    {
        CONNECTED,
        CONNECTING,
        DISCONNECTED
    }
}
