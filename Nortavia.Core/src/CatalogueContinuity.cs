/*
 * Decides which node in a refreshed catalogue continues a previously chosen one. It matches by
 * node ID and by the route or endpoint identity the server supplies. Selection applies the
 * stricter rules for a manual choice and falls back to Retained. RecoveryOrigin holds one node for
 * a token's lifetime and re-anchors it through Retained on each refresh.
 */
namespace Nortavia.Core;

public sealed class CatalogueChangedException : OperationCanceledException
{
    public CatalogueChangedException() : base("CATALOGUE_SUPERSEDED") { }
}

/// <summary>目录刷新只能在当前生成中继续同一附有身份的节点；名称或旧序号匹配不能续用旧围栏。</summary>
public static class CatalogueContinuity
{
    public static Node? Retained(Node? previous, IReadOnlyList<Node> current)
    {
        if (previous is null || previous.Notice) return null;
        // 旧生成的序号不具备身份；在当前生成中只按稳定的线路身份找唯一承载节点。
        var exact = current.FirstOrDefault(n => n.Id == previous.Id && !ConflictingLine(previous, n) && previous.SameTunnel(n));
        if (exact is not null) return exact;
        var candidates = current.Where(n => !ConflictingLine(previous, n) && previous.SameTunnel(n)).ToArray();
        if (candidates.Length == 1) return candidates[0];
        // With several candidates, exactly one must share LineKey; zero or several matches give
        // null.
        if (previous.RouteId is not null || previous.EndpointId is not null) return candidates.Where(n => n.LineKey == previous.LineKey).ToArray() is [var match] ? match : null;
        return null;
    }
    /// <summary>
    /// 老狗/重连的手选选中比历史会话承载更严格：优先同一生成的节点 ID；
    /// RouteID 缺失时才容许用该生成的 EndpointID 进行 legacy 重锚。
    /// </summary>
    public static Node? Selection(Node? previous, IReadOnlyList<Node> current)
    {
        if (previous is null || previous.Notice) return null;
        var exact = current.FirstOrDefault(n => !n.Notice && n.Id == previous.Id && !ConflictingLine(previous, n));
        if (exact is not null) return exact;
        var candidates = current.Where(n => !n.Notice && ExplicitSameLine(previous, n)).ToArray();
        // Zero or several explicit matches fall back to the looser Retained rules.
        if (candidates.Length != 1) return Retained(previous, current);
        return candidates[0];
    }
    // RouteID 与 EndpointID 分属服务器返回的两种线路身份。新目录带 RouteID 时，相同 EndpointID 不能证明是同一线路。
    private static bool ConflictingLine(Node a, Node b) => a.RouteId is null || b.RouteId is null ? a.EndpointId is not null && b.EndpointId is not null && a.EndpointId != b.EndpointId : a.RouteId != b.RouteId;
    private static bool ExplicitSameLine(Node a, Node b) => a.RouteId is null || b.RouteId is null ? a.EndpointId is not null && b.EndpointId is not null && a.EndpointId == b.EndpointId : a.RouteId == b.RouteId;
}

/// <summary>恢复锚点拥有一个生命周期内的 Token；目录刷新不能替异步恢复重新授权 stale 节点。</summary>
public sealed class RecoveryOrigin
{
    private readonly CancellationToken lifetime;
    public RecoveryOrigin(Node node, CancellationToken owner) { lifetime = owner; Current = node; }
    public Node Current { get; private set; }
    public bool Refresh(IReadOnlyList<Node> current)
    {
        // Once the lifetime token is cancelled, refreshes report false and leave Current
        // unchanged.
        if (lifetime.IsCancellationRequested) return false;
        var next = CatalogueContinuity.Retained(Current, current);
        // When no node continues the line, Current keeps the old node.
        if (next is null) return false;
        Current = next;
        return true;
    }
}
