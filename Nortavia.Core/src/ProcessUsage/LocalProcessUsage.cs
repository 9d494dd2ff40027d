/*
 * Keeps per-owner traffic totals in one SQLite table keyed by five-minute bucket and owner,
 * calling the system winsqlite3 library directly. The constructor opens a single connection, and
 * every later call holds the same lock around it. AddMany writes a batch in one transaction. It
 * first trims the oldest buckets when live data passes 56 MiB, then upserts every entry, then
 * drops rows older than 31 days before committing. Read sums a time range per owner, largest total
 * first.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Nortavia.Core.ProcessUsage;

public sealed class LocalProcessUsage : IDisposable
{
    /// <summary>
    /// The native entry points are loaded only from System32 and take strings as null-terminated
    /// UTF-8 byte arrays built by Utf8.
    /// </summary>
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_open_v2(byte[] path,out nint db,int flags,nint vfs);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_close_v2(nint db);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_busy_timeout(nint db,int ms);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_exec(nint db,byte[] sql,nint cb,nint arg,out nint error);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern void sqlite3_free(nint memory);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_prepare_v2(nint db,byte[] sql,int n,out nint statement,nint tail);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_bind_text(nint s,int index,byte[] text,int length,nint destroy);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_bind_int64(nint s,int index,long value);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_bind_double(nint s,int index,double value);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_step(nint s);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_reset(nint s);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_clear_bindings(nint s);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int sqlite3_finalize(nint s);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern nint sqlite3_column_text(nint s,int col);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern long sqlite3_column_int64(nint s,int col);
    [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern double sqlite3_column_double(nint s,int col);
    private readonly nint db; private readonly object gate = new(); private readonly TimeProvider clock;
    /// <summary>
    /// Flags 2|4 open the file read-write and create it if needed; a handle returned by a failed
    /// open is still closed. The page cap is 64 MiB divided by the page size, so 4096-byte pages
    /// give 16384 pages. Any failure after opening closes the handle before rethrowing.
    /// </summary>
    public LocalProcessUsage(string path,TimeProvider? clock=null){this.clock=clock??TimeProvider.System;Directory.CreateDirectory(Path.GetDirectoryName(path)!);if(sqlite3_open_v2(Utf8(path),out db,2|4,nint.Zero)!=0){if(db!=nint.Zero)sqlite3_close_v2(db);throw new IOException("PROCESS_USAGE_OPEN");}try{sqlite3_busy_timeout(db,500);Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA wal_autocheckpoint=256; CREATE TABLE IF NOT EXISTS usage(bucket INTEGER, owner TEXT, name TEXT, up INTEGER, down INTEGER, estimated REAL, unrated INTEGER, PRIMARY KEY(bucket,owner)) WITHOUT ROWID;");Exec("PRAGMA max_page_count="+(64L*1024*1024/Scalar("PRAGMA page_size")).ToString(CultureInfo.InvariantCulture));Prune();}catch{sqlite3_close_v2(db);throw;}}
    private static byte[] Utf8(string s)=>System.Text.Encoding.UTF8.GetBytes(s+'\0');
    /// <summary>
    /// The native error message is freed and discarded; callers only see a fixed IOException.
    /// </summary>
    private void Exec(string sql){if(sqlite3_exec(db,Utf8(sql),nint.Zero,nint.Zero,out var error)!=0){if(error!=nint.Zero)sqlite3_free(error);throw new IOException("PROCESS_USAGE_SQL");}}
    /// <summary>
    /// The length passed includes the terminator, only the first statement is compiled, and the
    /// caller must finalize the result.
    /// </summary>
    private nint Prepare(string sql){var bytes=Utf8(sql);if(sqlite3_prepare_v2(db,bytes,bytes.Length,out var s,nint.Zero)!=0)throw new IOException("PROCESS_USAGE_PREPARE");return s;}
    /// <summary>
    /// The length excludes the terminator, and -1 is SQLITE_TRANSIENT, so SQLite copies the text
    /// during the call rather than keeping a pointer into the managed array.
    /// </summary>
    private static void Text(nint s,int i,string value){var b=Utf8(value);if(sqlite3_bind_text(s,i,b,b.Length-1,new nint(-1))!=0)throw new IOException("PROCESS_USAGE_BIND");}
    /// <summary>
    /// Requires at least one row (100 is SQLITE_ROW) and returns its first column as an integer;
    /// the statement is finalized on every path.
    /// </summary>
    private long Scalar(string sql){var s=Prepare(sql);try{if(sqlite3_step(s)!=100)throw new IOException("PROCESS_USAGE_SCALAR");return sqlite3_column_int64(s,0);}finally{sqlite3_finalize(s);}}
    /// <summary>
    /// Buckets are Unix seconds divided by 300, and 31 days is 8928 buckets, so every bucket more
    /// than 8928 before the current one is deleted.
    /// </summary>
    private void Prune()=>Exec("DELETE FROM usage WHERE bucket<"+(clock.GetUtcNow().AddDays(-31).ToUnixTimeSeconds()/300).ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Live size is used pages minus free-list pages, because deleting rows only returns pages to
    /// the free list. Each pass deletes the whole oldest bucket, for at most 128 passes. The loop
    /// stops before reaching the current bucket, so recent data is never trimmed, and the 56 MiB
    /// limit leaves headroom below the 64 MiB page cap.
    /// </summary>
    private void Trim(){for(int i=0;i<128&&(Scalar("PRAGMA page_count")-Scalar("PRAGMA freelist_count"))*Scalar("PRAGMA page_size")>56L*1024*1024;i++){long min=Scalar("SELECT COALESCE(MIN(bucket),0) FROM usage");if(min>=clock.GetUtcNow().ToUnixTimeSeconds()/300)break;Exec("DELETE FROM usage WHERE bucket="+min.ToString(CultureInfo.InvariantCulture));}}
    public void Add(IEnumerable<ProcessTrafficDelta> deltas,decimal? multiplier)=>AddMany(deltas.Select(d=>(d,multiplier)));
    /// <summary>One transaction and one prepared statement reused for all entries.</summary>
    public void AddMany(IEnumerable<(ProcessTrafficDelta Delta,decimal? Multiplier)> entries)
    {
        lock(gate)
        {
            // IMMEDIATE takes the write lock at the start, so any wait on another writer happens
            // here under the busy timeout rather than partway through the batch.
            Exec("BEGIN IMMEDIATE");
            try
            {
                Trim();
                // If a row already exists for the same bucket and owner, the new counters are
                // added to it and its name is replaced by the latest one.
                var write=Prepare("INSERT INTO usage VALUES(?1,?2,?3,?4,?5,?6,?7) ON CONFLICT(bucket,owner) DO UPDATE SET name=excluded.name,up=up+excluded.up,down=down+excluded.down,estimated=estimated+excluded.estimated,unrated=unrated+excluded.unrated");
                try
                {
                    foreach(var (e,multiplier)in entries)
                    {
                        // A null multiplier is allowed and marks the entry as unrated; any other
                        // value must lie between 0.01 and 1000.
                        if(multiplier is<0.01m or>1000m)throw new InvalidDataException("PROCESS_USAGE_RATE");
                        // One invalid entry throws and rolls back the whole batch, including
                        // entries already written.
                        if(e.Upload<0||e.Download<0||e.Owner.Length>160||e.Name.Length>160||e.Bucket<0)throw new InvalidDataException("PROCESS_USAGE_DELTA");
                        // checked makes an overflowing total throw instead of wrapping. Upload
                        // 1000 and download 500 with multiplier 2 store estimated 3000 and unrated
                        // 0; with no multiplier they store estimated 0 and unrated 1500.
                        long t=checked(e.Upload+e.Download);sqlite3_bind_int64(write,1,e.Bucket);Text(write,2,e.Owner);Text(write,3,e.Name);sqlite3_bind_int64(write,4,e.Upload);sqlite3_bind_int64(write,5,e.Download);sqlite3_bind_double(write,6,multiplier==null?0:(double)(t*multiplier.Value));sqlite3_bind_int64(write,7,multiplier==null?t:0);
                        if(sqlite3_step(write)!=101)throw new IOException("PROCESS_USAGE_WRITE");
                        sqlite3_reset(write);sqlite3_clear_bindings(write);
                    }
                }
                finally{sqlite3_finalize(write);}
                // Pruning after the inserts also removes any entry just written into a bucket
                // older than 31 days.
                Prune();Exec("COMMIT");
            }
            catch{try{Exec("ROLLBACK");}catch(IOException){}throw;}
        }
    }
    public ProcessUsageRow[] Read(DateTimeOffset from,DateTimeOffset to,int offset=0)
    {
        // The range covers buckets from floor(from/300) up to but not including ceil(to/300). For
        // example, from 650 and to 1000 give buckets 2 and 3, while to 900 stops after bucket 2.
        // MAX picks the lexicographically greatest stored name, at most 129 rows are returned per
        // call, and a negative offset counts as 0.
        lock(gate){var rows=new List<ProcessUsageRow>();var s=Prepare("SELECT owner,MAX(name),SUM(up),SUM(down),SUM(estimated),SUM(unrated) FROM usage WHERE bucket>=?1 AND bucket<?2 GROUP BY owner ORDER BY SUM(up)+SUM(down) DESC LIMIT 129 OFFSET "+Math.Max(0,offset));try{sqlite3_bind_int64(s,1,from.ToUnixTimeSeconds()/300);sqlite3_bind_int64(s,2,(to.ToUnixTimeSeconds()+299)/300);int r;while((r=sqlite3_step(s))==100)rows.Add(new(Marshal.PtrToStringUTF8(sqlite3_column_text(s,0))??"unknown",Marshal.PtrToStringUTF8(sqlite3_column_text(s,1))??"未识别进程",sqlite3_column_int64(s,2),sqlite3_column_int64(s,3),sqlite3_column_double(s,4),sqlite3_column_int64(s,5)));if(r!=101)throw new IOException("PROCESS_USAGE_READ");return rows.ToArray();}finally{sqlite3_finalize(s);}}
    }
    /// <summary>
    /// Taking the lock makes closing wait for any call already using the connection.
    /// </summary>
    public void Dispose(){lock(gate)sqlite3_close_v2(db);}
}
