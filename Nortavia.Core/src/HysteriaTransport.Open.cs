/*
 * The traced open of a Hysteria2 channel, and the Connection's reading of the streams the server
 * opens. OpenDiagnosed reports getting the shared connection and opening the channel as separate
 * stages. AcceptLoop takes each server stream, reads its HTTP/3 stream type and keeps the control
 * and QPACK streams checked until the connection ends; any of them closing or breaking the
 * protocol fails the connection.
 */
using System.Diagnostics;

namespace Nortavia.Core;

public sealed partial class HysteriaTransport
{
  /// <summary>
  /// Stages: HY2_CONNECT while Get hands out or builds the connection (HY2_AUTH instead when the
  /// failure is the server's authentication answer), then HY2_TCP or HY2_UDP for the channel. A
  /// reused connection opens through OpenReused; one Get just authenticated opens directly.
  /// </summary>
  public async Task<Stream> OpenDiagnosed(string host, int port, bool udp, CancellationToken ct, Action<string, string, Exception?, int>? trace)
  {
    string stage = "HY2_CONNECT"; var watch = Stopwatch.StartNew();
    try
    {
      var (session, reused) = await Get(ct);
      trace?.Invoke(stage, "OK", null, (int)watch.ElapsedMilliseconds);
      stage = udp ? "HY2_UDP" : "HY2_TCP"; watch.Restart();
      var stream = reused ? await OpenReused(session, host, port, udp, ct) : await session.Open(host, port, udp, ct);
      trace?.Invoke(stage, "OK", null, (int)watch.ElapsedMilliseconds);
      return stream;
    }
    catch (Exception error)
    {
      if (stage == "HY2_CONNECT" && error.Message.StartsWith("HY2_AUTH", StringComparison.Ordinal)) stage = "HY2_AUTH";
      trace?.Invoke(stage, "FAIL", error, (int)watch.ElapsedMilliseconds); throw;
    }
  }

  sealed partial class Connection
  {
    /// <summary>
    /// Server streams whose type has not been read yet, or that are still being read, are capped
    /// at 16; one more fails the connection with H3_PEER_LIMIT.
    /// </summary>
    const int peerLimit = 16;
    /// <summary>
    /// Runs until the link closes or life is cancelled; each accepted stream gets a reader task in
    /// peers, which DisposeAsync awaits.
    /// </summary>
    async Task AcceptLoop()
    {
      try
      {
        while (!Closed)
        {
          NativeQuic.QuicStream stream = await native.Accept(life.Token);
          lock (peers)
          {
            peers.RemoveAll(task => task.IsCompleted);
            if (peers.Count >= peerLimit) { stream.Dispose(); throw new InvalidDataException("H3_PEER_LIMIT"); }
            peers.Add(Peer(stream));
          }
        }
      }
      catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException) { Fail(error); }
    }
    /// <summary>
    /// Stream types 0 (control), 2 (QPACK encoder) and 3 (QPACK decoder) may each come once
    /// (H3_DUPLICATE_STREAM) and must stay open (H3_CLOSED_CRITICAL_STREAM). Any other type,
    /// including push, and a stream ending before its type, is disposed unread.
    /// </summary>
    async Task Peer(NativeQuic.QuicStream stream)
    {
      try
      {
        using (stream)
        {
          ulong type;
          try { type = await Http3Wire.ReadInteger(stream, life.Token); }
          catch (EndOfStreamException) { return; }
          if (type is not (0 or 2 or 3)) return;
          lock (kinds) if (!kinds.Add(type)) throw new InvalidDataException("H3_DUPLICATE_STREAM");
          try { if (type == 0) await Control(stream); else await Instructions(stream, type == 2); }
          catch (EndOfStreamException) { }
          throw new IOException("H3_CLOSED_CRITICAL_STREAM");
        }
      }
      catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException) { Fail(error); }
    }
    /// <summary>
    /// The first frame must be SETTINGS, well formed and naming each setting once; a later SETTINGS
    /// is H3_SETTINGS_ORDER. DATA, HEADERS, PUSH_PROMISE and the HTTP/2-only types 2, 6, 8 and 9
    /// are H3_CONTROL_FRAME; other frames are skipped. Returns only by throwing, EndOfStream when
    /// the stream ends.
    /// </summary>
    async Task Control(NativeQuic.QuicStream stream)
    {
      var (type, payload) = await Http3Wire.ReadFrame(stream, life.Token);
      if (type != 4) throw new InvalidDataException("H3_SETTINGS_ORDER");
      var settings = new Http3Wire.Cursor(payload); var seen = new HashSet<ulong>();
      try { while (settings.Remaining > 0) { if (!seen.Add(settings.Integer())) throw new InvalidDataException("H3_CONTROL_FRAME"); settings.Integer(); } }
      catch (InvalidDataException error) when (error.Message == "WIRE_TRUNCATED") { throw new InvalidDataException("H3_CONTROL_FRAME"); }
      while (true)
      {
        (type, _) = await Http3Wire.ReadFrame(stream, life.Token);
        if (type == 4) throw new InvalidDataException("H3_SETTINGS_ORDER");
        if (type is 0 or 1 or 2 or 5 or 6 or 8 or 9) throw new InvalidDataException("H3_CONTROL_FRAME");
      }
    }
    /// <summary>
    /// The decoder stream is read and discarded. On the encoder stream the only instruction
    /// allowed with the table capacity left at zero is Set Dynamic Table Capacity 0, the single
    /// byte 0x20; anything else is QPACK_DYNAMIC_DISABLED. Returns when the stream ends.
    /// </summary>
    async Task Instructions(NativeQuic.QuicStream stream, bool encoder)
    {
      var buffer = new byte[256]; int read;
      while ((read = await stream.ReadAsync(buffer, life.Token)) > 0)
        if (encoder && buffer.AsSpan(0, read).ContainsAnyExcept((byte)0x20)) throw new InvalidDataException("QPACK_DYNAMIC_DISABLED");
    }
  }
}
