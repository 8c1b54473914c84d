/*
 * State of the connection to SoldaRia's speech recognition service.
 */
namespace STTClient.Model
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting
    }
}
