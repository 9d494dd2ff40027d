/*
 * Tracks whether an idle proxy shows lasting faults, and picks a server either by the first
 * successful verification or by the lowest probe latency. IdleProxyHealth expects the same
 * millisecond clock and activity counter on each call to ShouldProbe and FinishProbe, and any
 * change in activity clears the suspicion.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Nortavia.Core;

public sealed class IdleProxyHealth(long now,long activity=0) {
  public const int ProbeSeconds=10;
  long idleSince=now,observed=activity;long? firstFailure;
  public bool Suspect=>firstFailure.HasValue;
  public bool RecoveringOriginal(long now)=>firstFailure is {} start && now-start>=ProbeSeconds*1000;
  internal void ConfirmFailure(long now)=>firstFailure??=now;
  public bool ShouldProbe(long now,long activity,bool networkReady){
    if (!networkReady || activity!=observed){Reset(now,activity);return false;}
    // The first probe waits for 15 s of idle time, but once a failure is confirmed probes are only
    // 1 s apart.
    return now-idleSince>=(Suspect?1000:15000);
  }
  public static bool IsPathFault(FailureKind? failure)=>failure is FailureKind.PathStalled or FailureKind.PeerReset;
  public static FailureKind ClassifyProbe(Exception error)=>error is OperationCanceledException?FailureKind.HealthTarget:ClientFailure.Classify(error,true);
  public bool FinishProbe(long now,long activity,bool anomaly){
    idleSince=now;
    if (!anomaly || activity!=observed){Reset(now,activity);return false;}
    ConfirmFailure(now);
    // The first failure time is kept, so this returns true only after anomalies span 30 s with no
    // traffic between them; RecoveringOriginal already turns true after 10 s.
    return now-firstFailure!.Value>=30000;
  }
  public void Reset(long now,long activity){idleSince=now;observed=activity;firstFailure=null;}
  public static async Task<VerifiedChoice?> FirstVerified(IEnumerable<Node> candidates,Func<Node,CancellationToken,Task<VerifiedChoice>> verify,Func<bool> stillNeeded,CancellationToken ct){
    CancellationTokenSource stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
    using IEnumerator<Node> upcoming=candidates.GetEnumerator();
    var running=new List<Task<VerifiedChoice>>();
    try {
      while(stillNeeded()){
        ct.ThrowIfCancellationRequested();
        while(running.Count<3&&upcoming.MoveNext()) running.Add(verify(upcoming.Current,stop.Token));
        if (running.Count==0) return null;
        Task<VerifiedChoice> done=await Task.WhenAny(running).WaitAsync(ct);running.Remove(done);
        VerifiedChoice value=await done;
        // A winner that arrives after the result is no longer wanted is disposed, not returned; an
        // exception from a failed verification propagates.
        if (value!=null){if(stillNeeded()&&!ct.IsCancellationRequested)return value;await value.DisposeAsync();return null;}
      }
      return null;
    } finally {stop.Cancel();_=DrainAsync(running,stop);}
  }
  static async Task DrainAsync(List<Task<VerifiedChoice>> running,CancellationTokenSource stop) {
    try {
      // Late winners are disposed in the background, and stop is disposed only after every task
      // ends, so their tokens stay valid until then.
      foreach (Task<VerifiedChoice> task in running) try {VerifiedChoice late=await task.ConfigureAwait(false);if(late!=null)await late.DisposeAsync();} catch(Exception ex)when(TunnelWorker.IsProbeFailure(ex)) {}
    } finally {stop.Dispose();}
  }
  public static async Task<T?> LowestLatency<T>(IEnumerable<T> candidates,Func<T,CancellationToken,Task<long?>> probe,Func<bool> stillNeeded,CancellationToken ct) where T:class {
    T? best=null;long fastest=long.MaxValue;
    foreach (T[] batch in candidates.Chunk(3)){
      ct.ThrowIfCancellationRequested();if(!stillNeeded())return null;
      // Each batch of three waits for all its probes; null counts as a failure, and strict
      // less-than keeps the earlier of equal times, so 40, null, 25 followed by 25 picks the first
      // 25.
      foreach ((T node,long? milliseconds) in await Task.WhenAll(batch.Select(async candidate=>(candidate,await probe(candidate,ct))))) if (milliseconds is {} measured && measured<fastest){best=node;fastest=measured;}
    }
    return stillNeeded()?best:null;
  }
}
