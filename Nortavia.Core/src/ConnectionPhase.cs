/*
 * The phases a connection passes through, as the broker's statuses and the window report them.
 * Paused is the idle phase under the name StartupConnection gives it, so it is Disconnected.
 * TemporaryIp is a phase the window's mode switches and new connections wait out; nothing
 * enters it.
 */
namespace Nortavia.Core;

public enum ConnectionPhase
{
    Disconnected, Preparing, Connecting, Connected, Reconnecting, Disconnecting, Failed, Paused = Disconnected,
    TemporaryIp = 7,
}
