/*
 * Holds at most one armed diagnostic flow and checks a reported outgoing connection against it
 * within a 15-second window. Callers Arm a flow, Match and mark it Opened when the connection
 * appears, then Finish it to learn whether it was seen in time.
 */
namespace Nortavia.Core;

// Track one armed diagnostic flow.
internal sealed class DiagnosticFlowWitness {
    private readonly object gate = new();
    private DiagnosticFlow? pending;
    private long deadline;
    private bool observed;
    public bool Watching(int sourcePort) => Volatile.Read(ref pending)?.SourcePort == sourcePort;
    public bool Arm(DiagnosticFlow flow) {
        lock (gate) {
            if (flow.Ticket == Guid.Empty || flow.SourcePort is < 1 or > 65535 || flow.Destination.Length is > 253 or 0) return false;
            // Arming replaces any earlier flow and clears its observed flag; the deadline is 15000
            // ms ahead on the monotonic tick counter.
            pending = flow; observed = false; deadline = Environment.TickCount64 + 15000; return true;
        }
    }
    public DiagnosticFlow? Match(int sourcePort, string destination, int destinationPort) {
        lock (gate) return destinationPort == 443 && pending?.SourcePort == sourcePort && Environment.TickCount64 < deadline && string.Equals(pending.Destination, destination, StringComparison.OrdinalIgnoreCase) ? pending : null;
    }
    public void Opened(DiagnosticFlow flow) { lock (gate) if (ReferenceEquals(pending, flow)) observed = true; }
    public bool Finish(DiagnosticFlow flow) {
        lock (gate) {
            if (pending != flow) return false;
            // The flow is cleared whatever the verdict, so each armed flow yields one answer.
            pending = null; return observed && Environment.TickCount64 < deadline;
        }
    }
    public void Reset() { lock (gate) pending = null; }
}
