/*
 * Counts bytes per owner in memory until they are drained for storage. Open resolves a packet's
 * owner and returns that owner's Cell, whose Add accumulates into the current five-minute bucket.
 * Drain atomically takes and zeroes each bucket and returns the non-zero ones as deltas. It also
 * records its longest run, which TakeMaxDrainUs reads and resets.
 */
namespace Nortavia.Core.ProcessUsage;

using System.Collections.Concurrent;
using System.Diagnostics;

/// <summary>
/// Per-process traffic meter bounded to 512 owners, with concurrent adds and a budgeted drain
/// that starts at a rotating cursor.
/// </summary>
public sealed class ProcessTrafficMeter:IProcessTrafficMeter
{
    sealed class Cell(string key,string name):IProcessTrafficCounter
    {
        public readonly object Gate=new(); // serializes adds with the drain of this owner.
        public readonly string Key=key,Name=name;
        /// <summary>
        /// Keyed by Unix seconds divided by 300, a five-minute bucket index.
        /// </summary>
        public readonly ConcurrentDictionary<long,Bucket> Buckets=new();
        internal sealed class Bucket {public long Up,Down;}
        public void Add(long upload,long download)
        {
            lock(Gate)
            {
                var bucket=DateTimeOffset.UtcNow.ToUnixTimeSeconds()/300; var b=Buckets.GetOrAdd(bucket,_=>new Bucket());
                // Zero and negative amounts are ignored.
                if(upload>0)Interlocked.Add(ref b.Up,upload);
                if(download>0)Interlocked.Add(ref b.Down,download);
            }
        }
    }
    private readonly ConcurrentDictionary<string,Cell> cells=new();
    private Func<IpPacket,(string Id,string Name)> resolveOwner;
    private int cursor;
    private long maxDrainTicks;

    public ProcessTrafficMeter(Func<IpPacket,(string Id,string Name)> resolve)=>resolveOwner=resolve;
    internal int OwnerCount=>cells.Count;
    internal long TakeMaxDrainUs()=>(long)Stopwatch.GetElapsedTime(0,Interlocked.Exchange(ref maxDrainTicks,0)).TotalMicroseconds;

    public IProcessTrafficCounter Open(IpPacket packet)
    {
        (string Id,string Name) o;
        // Any resolver exception credits the traffic to the shared unknown owner.
        try{o=resolveOwner(packet);}catch{o=("unknown","未识别进程");}
        return OpenOwner(o);
    }
    /// <summary>IP-independent owner add path for an adapted engine; lookup may be slow/blocking at socket creation.</summary>
    public IProcessTrafficCounter OpenOwner((string Id,string Name) owner)
    {
        // Once 512 cells exist, an id not already present is credited to the shared other owner.
        if(cells.Count>=512&&!cells.ContainsKey(owner.Id))owner=("other","其他进程（数量上限）");
        // An existing cell keeps the name it was first created with.
        return cells.GetOrAdd(owner.Id,_=>new Cell(owner.Id,owner.Name));
    }
    /// <summary>Takes a bounded batch starting at a rotating cursor so that later owners are not starved.</summary>
    public ProcessTrafficDelta[] Drain(int maximum=32)
    {
        // Works on a snapshot of the cells; the cursor is taken modulo the current count because
        // cells can be added between drains.
        var start=Stopwatch.GetTimestamp();var deltas=new List<ProcessTrafficDelta>();var values=cells.Values.ToArray();if(values.Length==0)return[];
        // Each cell is visited at most once per call. With 5 cells and cursor 3 the order is 3, 4,
        // 0, 1, 2, stopping early once maximum deltas are collected.
        for(int visited=0;visited<values.Length&&deltas.Count<maximum;visited++)
        {
            var c=values[cursor%values.Length];cursor=(cursor+1)%values.Length;
            lock(c.Gate)
            {
                foreach(var h in c.Buckets)
                {
                    if(deltas.Count>=maximum)break;
                    long up=Interlocked.Exchange(ref h.Value.Up,0),down=Interlocked.Exchange(ref h.Value.Down,0);
                    if(up>0||down>0)deltas.Add(new(c.Key,c.Name,up,down,h.Key));
                    // The bucket still being filled is kept so adds can continue into it; past
                    // buckets are removed once taken.
                    if(h.Key<DateTimeOffset.UtcNow.ToUnixTimeSeconds()/300)c.Buckets.TryRemove(h.Key,out _);
                }
            }
        }
        // The compare-and-swap loop keeps only the largest elapsed time seen since the last
        // TakeMaxDrainUs.
        var elapsed=Stopwatch.GetTimestamp()-start;long high;do{high=Interlocked.Read(ref maxDrainTicks);}while(high<elapsed&&Interlocked.CompareExchange(ref maxDrainTicks,elapsed,high)!=high);
        return deltas.ToArray();
    }
}
