/*
 * Holds a one-shot request to connect at startup, and wraps a proxy start failure with a status
 * and a user-facing message. TryBegin consumes the request only once every condition holds, and
 * Cancel drops it.
 */
namespace Nortavia.Core;

// The window creates it from the auto-connect preference.
public sealed class StartupConnection(bool enabled)
{
    public bool Pending { get; private set; } = enabled;

    public bool TryBegin(bool authenticated, bool eligibleNode, ConnectionPhase phase)
    {
        // Pending must be set, the user authenticated, the node eligible and the phase Paused. If
        // any condition fails, Pending stays set for a later attempt.
        if (!Pending || !authenticated || !eligibleNode || phase != ConnectionPhase.Paused) return false;
        Pending = false;
        return true;
    }

    public void Cancel() => Pending = false;
}

// Thrown by StartupProxyRecovery when startup found no verified line.
public sealed class StartupProxyFailure(Exception cause, ReconnectMode mode)
    : Exception("PROXY_START_FAILED", cause)
{
    public TunnelStatus Status {
        get {
            int? native = null;
            // Walks the inner exception chain and takes the native code of the first
            // SocketException; if there is none, the code stays null.
            for (var e = InnerException; e is not null; e = e.InnerException)
                if (e is System.Net.Sockets.SocketException se) { native = se.NativeErrorCode; break; }
            return new(ConnectionPhase.Failed, ClientFailure.Code(Kind), 0, 0, "PROXY_HEALTH", null, native);
        }
    }

    /// <summary>
    /// Authentication, health-target and physical-network failures each get their own message,
    /// while any other kind is worded according to the reconnect mode.
    /// </summary>
    public string UserMessage => Kind switch {
        FailureKind.Authentication => "线路身份验证失败，请检查线路配置。",
        FailureKind.HealthTarget => "线路健康检测目标未能返回有效响应。",
        FailureKind.PhysicalNetwork => "当前网络不可用，请检查网络连接。",
        _ => mode switch {
            ReconnectMode.SameGroup => "原线路连接失败，同组没有通过验证的其他入口。",
            ReconnectMode.Off => "当前线路连接失败，已按设置停止自动换线。",
            _ => "当前线路连接失败，没有通过验证的其他入口。"
        }
    };

    private FailureKind Kind => ClientFailure.Classify(InnerException, true, false);
}
