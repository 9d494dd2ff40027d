/*
 * Checks manual tunnel switch requests and frames JSON messages as a 4-byte length plus body,
 * capped at 32 KiB both ways; a shared semaphore keeps concurrent writes from interleaving.
 */
namespace Nortavia.Core;

public sealed record TunnelSwitch(string Link, string NodeId, int FaultEpoch, long Ticket=0,
    string? ExpectedActive=null, long Deadline=0)
{
    /// <summary>
    /// All four conditions must hold; a null ExpectedActive always refuses, and a Deadline equal to
    /// now counts as expired.
    /// </summary>
    public bool AllowsManualSwitch(string? activeId,string candidateId,long now)=>ExpectedActive!=null&&
        ExpectedActive==activeId&&Deadline>now&&NodeId==candidateId;
}
public static class PipeProtocol
{
    public static async Task Write<T>(Stream stream,T message,SemaphoreSlim gate,CancellationToken ct)
    {
        var data=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message);
        // Checked before taking the gate, so an oversized message writes nothing to the stream.
        if(data.Length>32*1024)throw new InvalidDataException("PIPE_SIZE");
        await gate.WaitAsync(ct);
        try
        {
            var b=BitConverter.GetBytes(data.Length);
            await stream.WriteAsync(b,ct);await stream.WriteAsync(data,ct);await stream.FlushAsync(ct);
        }
        finally{gate.Release();}
    }
    public static async Task<T> Read<T>(Stream stream,CancellationToken ct)
    {
        var length=new byte[4];await stream.ReadExactlyAsync(length,ct);
        // Zero, negative or oversized lengths fail before any buffer is allocated.
        var n=BitConverter.ToInt32(length);if(n is<1 or>32*1024)throw new InvalidDataException("PIPE_SIZE");
        var data=new byte[n];await stream.ReadExactlyAsync(data,ct);
        return System.Text.Json.JsonSerializer.Deserialize<T>(data)??throw new InvalidDataException("PIPE_MESSAGE");
    }
}
