/*
 * Classifies a connection's first write once, so Waiting reports a TLS ClientHello that is still
 * awaiting Finish.
 */
namespace Nortavia.Core;

// Records how a connection's first write looks.
//
// Zero means nothing has been written yet. On TCP, One marks a first write
// that is a TLS ClientHello and Two any other first write. UDP starts at Two.
sealed class FirstReply
{
    int state;
    int wrote;
    public FirstReply(bool tcp)
    {
        state = tcp ? 0 : 2;
    }

    public bool Wrote => Volatile.Read(ref wrote) != 0;
    public bool Waiting => Volatile.Read(ref state) == 1;

    // The first non-empty write is authoritative; an empty write changes nothing.
    public void Write(ReadOnlySpan<byte> data)
    {
        if(!data.IsEmpty)
            Volatile.Write(ref wrote, 1);
        // Only a compare-exchange from zero changes state, so the first non-empty write wins; a
        // ClientHello needs record type 22, major version 3 and handshake type 1 at byte five.
        _ = data.IsEmpty || Volatile.Read(ref state) != 0 ? default : Interlocked.CompareExchange(
            ref state, data.Length >= 6 && data[0] == 22 &&
                data[1] == 3 && data[5] == 1 ? 1 : 2, 0);
    }

    public void Finish() => Interlocked.Exchange(ref state, 2);
}
