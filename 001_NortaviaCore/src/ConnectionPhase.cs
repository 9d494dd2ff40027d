/*
 * The phases a connection passes through, as the broker's statuses and the window report them.
 */
namespace Nortavia.Core;

public enum ConnectionPhase
{
    Disconnected, Preparing, Connecting, Connected, Reconnecting, Disconnecting, Failed, Paused,
}
