/*
 * Proxy channels are opened over a shared Connection that Get hands out under the creation lock,
 * rebuilding it when its link has closed or a new flow's route differs from the bound one.
 * OpenReused waits 650 ms for an open on the shared Connection, then races it against
 * TryIndependent, which swaps in a freshly built Connection once the old one fails to answer a
 * quick authentication probe. Replaced connections go through Drain and are disposed only after
 * their open channels are released; DisposeAsync waits for those drains. Each Connection
 * authenticates with an HTTP/3-framed POST, paces writes to the server's rate and counts open
 * channels as reservations capped at 128.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Nortavia.Core;

public sealed partial class HysteriaTransport(Node node, Func<CancellationToken, Task<(string Server, string Bind, int Interface)>> resolve, Action<Exception>? failure = null) : IProxyTransport, IAsyncDisposable
{
  /// <summary>
  /// Static sink for background failure text written by Connection.Fail; it is shared by every
  /// instance.
  /// </summary>
  public static Action<string>? Diagnostics { get; set; }
  Node node = node;
  Func<CancellationToken, Task<(string Server, string Bind, int Interface)>> resolve = resolve;
  Action<Exception>? failure = failure;
  /// <summary>
  /// creation guards active, boundPath and disposed; alternateOpen lets only one replacement
  /// attempt run at a time, and DisposeAsync takes it to wait out a running one.
  /// </summary>
  readonly SemaphoreSlim creation = new(1), alternateOpen = new(1);
  readonly CancellationTokenSource lifetime = new();
  /// <summary>
  /// Tasks closing replaced connections; DisposeAsync awaits all of them.
  /// </summary>
  readonly List<Task> draining = [];
  Connection? active;
  bool disposed;
  /// <summary>
  /// Before any connection exists this follows the node alone; after authentication the server's
  /// hysteria-udp answer also counts.
  /// </summary>
  public bool UdpEnabled => node.Udp && (active?.UdpAllowed ?? true);
  internal static bool SupportsWindowsVersion(Version version) => version >= new Version(10, 0, 19045);

  /// <summary>
  /// Returns a reason text or null. Get calls it before building each connection. Checks run in
  /// order: protocol, OS build at least 10.0.19045, credential at most 4096 chars, no certificate
  /// skipping, no obfs/pinSHA256/mport, and an sni that is present but empty.
  /// </summary>
  public static string? Unsupported(Node n)
  {
    if (n.Protocol != "hysteria2") return "非 Hysteria2 线路。"; if (!OperatingSystem.IsWindows() || !SupportsWindowsVersion(Environment.OSVersion.Version)) return "Hysteria2 需要 Windows 10 22H2 或更新的64位系统；TLS 依赖已随客户端提供。";
    if (n.Credential.Length > 4096) return "认证资料过长。";
    // Both spellings of the skip-verification flag are checked; any value other than "0" or
    // "false", such as "1" or "true", is refused.
    foreach (var key in new[] { "insecure", "allowInsecure" })
    {
      var value = n.Param(key, "0");
      if (value != "0" && value != "false") return "不允许跳过证书校验。";
    }
    if (n.Param("obfs", "").Length != 0 || n.Param("pinSHA256", "").Length != 0 || n.Param("mport", "").Length != 0) return "当前线路的混淆、跳端口或指纹约束尚未支持。";
    return n.Parameters.TryGetValue("sni", out var server) && server.Length == 0 ? "证书主机名无效。" : null;
  }

  /// <summary>
  /// When set, every new flow gets a route identity and connections are bound to it; when null,
  /// resolve is used and routes are never compared.
  /// </summary>
  internal Func<PhysicalPath?, CancellationToken, Task<(string Server, string Bind, int Interface)>>? ResolveOnCurrentRoute { get; init; }

  async Task<Connection> CreateFor(PhysicalPath? route, CancellationToken ct)
  {
    // A non-null route only ever comes from ResolveOnCurrentRoute, so the ! holds whenever this
    // branch is taken.
    var resolved = route == null ? await resolve(ct) : await ResolveOnCurrentRoute!(route, ct);
    return await Connection.Create(node, resolved, ct, failure);
  }
  void Drain(Connection prior)
  {
    // Only successfully completed closes are pruned, so faulted or unfinished ones stay for
    // DisposeAsync to await. Callers hold the creation lock.
    draining.RemoveAll(task => task.IsCompletedSuccessfully); draining.Add(ClosePrior(prior));
  }
  /// <summary>
  /// Reused is true when the existing connection was handed out unchanged and false when this call
  /// just built and authenticated one.
  /// </summary>
  async Task<(Connection Session, bool Reused)> Get(CancellationToken ct)
  {
    await creation.WaitAsync(ct);
    try
    {
      ObjectDisposedException.ThrowIf(disposed, this);
      PhysicalPath? routeIdentity = ResolveOnCurrentRoute == null ? null : PhysicalPath.OnDemand.ForNewFlow();
      // Reuse needs an open connection and, when routes are tracked, the same route it was built
      // for.
      if (active is { SharedClosed: false } && (routeIdentity == null || routeIdentity.IsSameRoute(boundPath))) return (active, true);
      // A connection whose link is already closed is disposed at once instead of drained, since no
      // channel on it can finish.
      if (active is { SharedClosed: true })
      { var dead = active; active = null; await dead.DisposeAsync(); }
      // Checked on every rebuild, so options that changed since construction stop new connections.
      if (Unsupported(node) != null) throw new InvalidDataException("HY2_OPTIONS");
      // prior is non-null only when an open connection was bound to another route. It is drained
      // rather than disposed so its channels can finish, and if CreateFor throws, active still
      // holds it.
      var prior = active;
      active = await CreateFor(routeIdentity, ct);
      if (prior != null) Drain(prior);
      boundPath = routeIdentity;
      return (active, false);
    }
    finally { creation.Release(); }
  }
  /// <summary>
  /// Route the active connection was built for; read and written only under creation.
  /// </summary>
  PhysicalPath? boundPath;
  /// <summary>
  /// Awaits the open that lost a race and disposes its stream so its channel reservation is
  /// returned; its errors are ignored.
  /// </summary>
  static async Task ReleaseLosingOpen(Task<Stream> task)
  {
    try { using var unused = await task; }
    catch (Exception) { /* This loser no longer belongs to the application. */ }
  }
  /// <summary>
  /// A snapshot of active taken under creation shows whether another caller already replaced prior;
  /// if so, that connection is used. Otherwise a TCP open first probes prior, and a prior that
  /// still answers ends this attempt with HY2_SHARED_RESPONDING so OpenReused keeps waiting on its
  /// first open.
  /// </summary>
  async Task<Stream> TryIndependent(Connection prior, string host, int port, bool udp, CancellationToken ct)
  {
    await alternateOpen.WaitAsync(ct);
    Connection? fresh = null;
    bool alreadyAuthenticated;
    Connection chosen;
    try
    {
      await creation.WaitAsync(ct);
      PhysicalPath? route; Connection? current;
      try
      { ObjectDisposedException.ThrowIf(disposed, this); route = boundPath; current = ReferenceEquals(active, prior) ? null : active; }
      finally { creation.Release(); }
      // True when this call builds the connection itself, whose Create just authenticated; a
      // replacement installed by another caller gets a fresh authentication round for UDP in Open
      // instead.
      alreadyAuthenticated = current == null;
      if (current != null) chosen = current;
      else
      {
        if (!udp && await prior.Responding(ct)) throw new IOException("HY2_SHARED_RESPONDING");
        // Built outside the creation lock so Get callers are not held up by the handshake.
        fresh = await CreateFor(route, ct);
        await creation.WaitAsync(ct);
        // If disposal or another swap happened during the build, fresh stays non-null and the
        // finally block disposes it; clearing fresh keeps the installed connection alive.
        try { ct.ThrowIfCancellationRequested(); if (disposed || !ReferenceEquals(active, prior)) throw new IOException("HY2_SHARED_CHANGED"); active = chosen = fresh; fresh = null; Drain(prior); }
        finally { creation.Release(); }
      }
    }
    finally
    {
      if (fresh != null) await fresh.DisposeAsync(); alternateOpen.Release();
    }
    // The open runs after both locks are released.
    return await chosen.Open(host, port, udp, ct, udp && !alreadyAuthenticated);
  }
  /// <summary>
  /// Example: an open that finishes in 400 ms is returned directly; one still pending at 650 ms
  /// races TryIndependent. Cancelling attempt stops whichever side lost, and ReleaseLosingOpen
  /// disposes it if it completes anyway.
  /// </summary>
  async Task<Stream> OpenReused(Connection session, string host, int port, bool udp, CancellationToken ct)
  {
    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
    // Passing udp as verifyDatagram makes UDP opens on a reused connection re-check that the
    // server still allows UDP.
    var first = session.Open(host, port, udp, attempt.Token, udp); var timer = Task.Delay(650, attempt.Token);
    if (first.IsCompleted || await Task.WhenAny(first, timer) == first) { attempt.Cancel(); return await first; }
    // When the caller or disposal cancelled the timer, this throws here instead of starting a
    // replacement.
    attempt.Token.ThrowIfCancellationRequested();
    var independent = TryIndependent(session, host, port, udp, attempt.Token);
    if (await Task.WhenAny(first, independent) == first)
    {
      attempt.Cancel(); _ = ReleaseLosingOpen(independent); return await first;
    }
    // A non-authentication failure of the replacement, while the caller still wants the channel,
    // falls back to the first open; an authentication failure or cancellation cancels the first
    // open and rethrows.
    try
    {
      var result = await independent; attempt.Cancel(); _ = ReleaseLosingOpen(first); return result;
    }
    catch (Exception error) when (!ct.IsCancellationRequested && !lifetime.IsCancellationRequested && ClientFailure.Classify(error, true, false) != FailureKind.Authentication) { return await first; }
    catch { attempt.Cancel(); _ = ReleaseLosingOpen(first); throw; }
  }
  public Task<Stream> Open(string host, int port, bool udp, CancellationToken ct) => OpenDiagnosed(host, port, udp, ct, null);
  /// <summary>
  /// Cancelling lifetime first stops pending reused opens and drain waits. The disposed flag makes
  /// repeat calls return, and taking alternateOpen waits for a running TryIndependent, which then
  /// sees disposed and throws.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    lifetime.Cancel(); await creation.WaitAsync();
    try
    {
      if (disposed) return; disposed = true; if (active != null) await active.DisposeAsync(); active = null;
    }
    finally { creation.Release(); }
    await alternateOpen.WaitAsync(); alternateOpen.Release(); await Task.WhenAll(draining);
  }
  /// <summary>
  /// Waits until the retired connection has no reservations, or until lifetime is cancelled, then
  /// disposes it.
  /// </summary>
  async Task ClosePrior(Connection session) { await session.Drained(lifetime.Token); await session.DisposeAsync(); }
  sealed partial class Connection : IAsyncDisposable
  {
    /// <summary>
    /// udp maps UDP session ids to relays for DatagramLoop; sessions maps channel ids for Release
    /// and dispose; critical holds the three unidirectional streams opened in Create.
    /// </summary>
    readonly NativeQuic native; readonly CancellationTokenSource life = new(); readonly System.Collections.Concurrent.ConcurrentDictionary<uint, UdpSession> udp = new(); readonly System.Collections.Concurrent.ConcurrentDictionary<int, Session> sessions = new(); readonly List<Task> peers = []; readonly HashSet<ulong> kinds = []; readonly List<NativeQuic.QuicStream> critical = [];
    /// <summary>
    /// nextSession starts random so session ids differ between connections; reserved counts open
    /// channels plus opens in flight; nextSend is in Stopwatch seconds; stopping makes DisposeAsync
    /// run once; retiring blocks new opens.
    /// </summary>
    readonly HysteriaWire.Assembler assembler = new(); int nextChannel, nextSession = BitConverter.ToInt32(RandomNumberGenerator.GetBytes(4)), reserved; Task? accepting, receiving; readonly object pacing = new(); bool allowed; long rate; double nextSend; int stopping, retiring; readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Action<Exception>? failure; readonly Node node;
    public bool UdpAllowed => allowed;
    public bool Closed => life.IsCancellationRequested;
    /// <summary>
    /// Also true when the link closed before Fail ran.
    /// </summary>
    public bool SharedClosed => Closed || native.Closed;
    public Task<bool> ConfirmClosed(CancellationToken ct) => Closed ? Task.FromResult(true) : native.ConfirmClosed(ct);
    Connection(Node node, NativeQuic native, Action<Exception>? failure) { this.node = node; this.native = native; this.failure = failure; }
    /// <summary>
    /// Opens the control stream with settings and two more unidirectional streams, then starts the
    /// accept and datagram loops before authenticating. Any failure disposes the half-built
    /// connection.
    /// </summary>
    public static async Task<Connection> Create(Node node, (string Server, string Bind, int Interface) path, CancellationToken ct, Action<Exception>? failure)
    {
      var quic = await NativeQuic.Connect(path.Server, node.Port, node.Param("sni", node.Host), path.Bind, path.Interface, ct);
      var self = new Connection(node, quic, failure);
      try
      {
        NativeQuic.QuicStream control = quic.Open(true); self.critical.Add(control); await control.WriteAsync(Http3Wire.Settings(), ct);
        NativeQuic.QuicStream encoder = quic.Open(true); self.critical.Add(encoder); await encoder.WriteAsync(new byte[] { 0x02 }, ct);
        NativeQuic.QuicStream decoder = quic.Open(true); self.critical.Add(decoder); await decoder.WriteAsync(new byte[] { 0x03 }, ct);
        self.accepting = self.AcceptLoop(); self.receiving = self.DatagramLoop();
        var response = await self.AuthenticationResponse(ct);
        string value = response.GetValueOrDefault("hysteria-udp", ""), rateValue = response.GetValueOrDefault("hysteria-cc-rx", "");
        // hysteria-udp must be exactly "true" or "false". hysteria-cc-rx "auto" leaves rate at 0,
        // which turns pacing off; otherwise it must parse as a non-negative byte rate, for example
        // "1000000" paces at 1,000,000 bytes per second, while "-1" is refused.
        if ((value != "true" && value != "false") || (rateValue != "auto" && (!long.TryParse(rateValue, out self.rate) || self.rate < 0))) throw new InvalidDataException("HY2_AUTH_HEADERS");
        // UDP needs both the node and the server to allow it.
        self.allowed = node.Udp && value == "true";
        return self;
      }
      catch { await self.DisposeAsync(); throw; }
    }
    /// <summary>
    /// Repeats the authentication round within 180 ms. A timeout or non-authentication IO failure
    /// means false; caller cancellation and an authentication rejection propagate.
    /// </summary>
    public async Task<bool> Responding(CancellationToken ct)
    {
      using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct); budget.CancelAfter(180);
      try { await AuthenticationResponse(budget.Token); return true; }
      catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
      catch (IOException error) when (ClientFailure.Classify(error, true, false) != FailureKind.Authentication) { return false; }
      catch (ObjectDisposedException) { return false; }
    }
    /// <summary>
    /// Sends a POST to /auth on a fresh bidirectional stream with 24 random padding bytes, then
    /// reads at most 64 frames. Headers with a 1xx status are skipped as interim, a data frame
    /// before final headers is an error, other frame types are ignored, and only status 233
    /// succeeds.
    /// </summary>
    async Task<Dictionary<string, string>> AuthenticationResponse(CancellationToken ct)
    {
      NativeQuic.QuicStream auth = native.Open(false); Dictionary<string, string>? response;
      try
      {
        await auth.WriteFinal(Http3Wire.Frame(1, Http3Wire.Headers(new Dictionary<string, string> { [":method"] = "POST", [":scheme"] = "https", [":authority"] = "hysteria", [":path"] = "/auth", ["hysteria-auth"] = node.Credential, ["hysteria-cc-rx"] = "0", ["hysteria-padding"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) })), ct);
        response = null;
        for (int i = 0; i < 64 && response == null; i++)
        {
          var (type, payload) = await Http3Wire.ReadFrame(auth, ct);
          // The status must be three digits in 100–599.
          if (type == 1) { Dictionary<string, string> fields = Http3Wire.Headers(payload); if (!fields.TryGetValue(":status", out string? status) || !System.Text.RegularExpressions.Regex.IsMatch(status, "^[1-5][0-9]{2}$")) throw new InvalidDataException("HY2_AUTH_STATUS"); if (status[0] != '1') response = fields; }
          else if (type == 0) throw new InvalidDataException("HY2_AUTH_ORDER");
        }
        if (response == null || response.GetValueOrDefault(":status") != "233") throw new IOException("HY2_AUTH_REJECTED");
        return response;
      }
      finally { if (auth != null) await auth.DisposeAsync(); }
    }
    /// <summary>
    /// Only the first call acts: it reports the error, cancels life, completes every UDP inbox with
    /// HY2_CLOSED so waiting readers wake, and disposes the native link in the background without
    /// awaiting it.
    /// </summary>
    void Fail(Exception? error = null)
    {
      if (life.IsCancellationRequested) return;
      if (error != null) failure?.Invoke(error); Diagnostics?.Invoke("HY2 background: " + error?.GetType().Name + " " + error?.Message);
      life.Cancel(); foreach (UdpSession? s in udp.Values) s.Incoming.Writer.TryComplete(new IOException("HY2_CLOSED")); _ = Task.Run(async () => await native.DisposeAsync());
    }
    /// <summary>
    /// Datagrams for an unknown session, or from an address other than the session's target, are
    /// dropped. Fragments are reassembled, and a whole payload goes to the bounded inbox, whose
    /// TryWrite drops it when full. Parse errors skip one datagram; read errors end the loop
    /// through Fail.
    /// </summary>
    async Task DatagramLoop()
    {
      try
      {
        while (!Closed)
        {
          byte[] datagram = await native.ReadDatagram(life.Token);
          try
          {
            HysteriaWire.Datagram parsed = HysteriaWire.Parse(datagram);
            if (!udp.TryGetValue(parsed.Session, out UdpSession? session) || !HysteriaWire.SameAddress(session.Address, parsed.Address)) continue;
            byte[]? payload = assembler.Accept(parsed, Environment.TickCount64); if (payload != null) session.Incoming.Writer.TryWrite(payload);
          }
          catch (Exception error) when (error is IOException or ArgumentException) { }
        }
      }
      catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException) { Fail(error); }
    }
    /// <summary>
    /// Keeps a virtual send clock. Example at 1,000,000 bytes/s: two 500,000-byte writes at t=0 get
    /// delays 0 and 0.5 s, leaving nextSend at 1.0. Max(now, nextSend) keeps idle time from being
    /// saved up for bursts.
    /// </summary>
    public async Task Pace(int bytes, CancellationToken ct)
    {
      if (rate <= 0) return;
      double delay;
      lock (pacing) { double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency; delay = Math.Max(0, nextSend - now); nextSend = Math.Max(now, nextSend) + bytes / (double)rate; }
      if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay), ct);
    }
    /// <summary>
    /// A reservation is taken before any work and returned exactly once: through ReleaseReservation
    /// while no session exists, and through Dispose after that.
    /// </summary>
    public async Task<Stream> Open(string host, int port, bool datagram, CancellationToken ct, bool verifyDatagram = false)
    {
      if (Closed) throw new IOException("HY2_CLOSED");
      if (Interlocked.Increment(ref reserved) > 128) { ReleaseReservation(); throw new IOException("HY2_CHANNEL_LIMIT"); }
      if (Volatile.Read(ref retiring) != 0) { ReleaseReservation(); throw new IOException("HY2_SHARED_CHANGED"); }
      int id = Interlocked.Increment(ref nextChannel); Session? result = null;
      try
      {
        // IPv6 literals are bracketed: host "::1", port 53 gives "[::1]:53".
        string address = (host.Contains(':') ? "[" + host + "]" : host) + ":" + port;
        if (verifyDatagram) { Dictionary<string,string> auth=await AuthenticationResponse(ct); if(auth.GetValueOrDefault("hysteria-udp")!="true") throw new IOException("UDP_DISABLED"); }
        if (datagram)
        {
          if (!allowed || native.DatagramSize == 0) throw new IOException("UDP_DISABLED");
          // Session ids increase from the random start and wrap through the uint cast; a clash
          // with a live id throws.
          uint session = (uint)Interlocked.Increment(ref nextSession); var relay = new UdpSession(this, id, session, address); if (!udp.TryAdd(session, relay)) throw new IOException("HY2_SESSION_COLLISION"); result = relay;
        }
        else
        {
          NativeQuic.QuicStream stream = native.Open(false);
          try
          {
            // The request carries 16 random padding bytes. The reply is one status byte, then a
            // message and padding, each with a length prefix capped at 4096. Both are read and
            // discarded, so a non-zero status is reported only after the whole reply is consumed.
            await stream.WriteAsync(HysteriaWire.Tcp(address, RandomNumberGenerator.GetBytes(16)), ct);
            byte[] status = new byte[1]; await stream.ReadExactlyAsync(status, ct);
            ulong messageLength = await Http3Wire.ReadInteger(stream, ct); if (messageLength > 4096) throw new InvalidDataException("HY2_TCP_RESPONSE");
            await stream.ReadExactlyAsync(new byte[(int)messageLength], ct);
            ulong paddingLength = await Http3Wire.ReadInteger(stream, ct); if (paddingLength > 4096) throw new InvalidDataException("HY2_TCP_RESPONSE");
            await stream.ReadExactlyAsync(new byte[(int)paddingLength], ct);
            if (status[0] != 0) throw new IOException("HY2_TCP_REJECTED"); result = new TcpSession(this, id, stream);
          }
          catch { stream.Dispose(); throw; }
        }
        sessions.TryAdd(id, result); return result;
      }
      catch { if (result == null) ReleaseReservation(); else result.Dispose(); throw; }
    }
    /// <summary>
    /// Marks the connection retiring so Open refuses new channels, returns at once when nothing is
    /// reserved, and otherwise waits for the last release or for stop.
    /// </summary>
    public async Task Drained(CancellationToken stop)
    {
      Volatile.Write(ref retiring, 1); if (Volatile.Read(ref reserved) == 0) return;
      try { await drained.Task.WaitAsync(stop); } catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
    void ReleaseReservation()
    {
      // Completes drained only when the count reaches zero after retiring was set.
      if (Interlocked.Decrement(ref reserved) == 0 && Volatile.Read(ref retiring) != 0) drained.TrySetResult();
    }
    /// <summary>
    /// TryRemove makes a repeated release for the same id do nothing, so each channel returns its
    /// reservation once.
    /// </summary>
    void Release(int id) { if (sessions.TryRemove(id, out _)) ReleaseReservation(); }
    public async ValueTask DisposeAsync()
    {
      if (Interlocked.Exchange(ref stopping, 1) != 0) return;
      // Disposing the sessions returns their reservations; the loops are awaited after the native
      // link is disposed so their pending reads end.
      life.Cancel(); foreach (Session? s in sessions.Values) s.Dispose(); await native.DisposeAsync(); if (accepting != null) await accepting; if (receiving != null) await receiving;
      Task[] active; lock (peers) active = [.. peers]; await Task.WhenAll(active);
    }
    /// <summary>
    /// Base stream for one channel. Synchronous Read and Write block on the async versions, and
    /// Stopped makes Dispose release the slot only once.
    /// </summary>
    abstract class Session(Connection owner, int id) : Stream, IHalfClose
    {
      readonly int id = id; protected readonly Connection Owner = owner; protected bool Stopped;
      public abstract Task EndWrite(CancellationToken ct);
      protected override void Dispose(bool disposing) { if (disposing && !Stopped) { Stopped = true; Owner.Release(id); } base.Dispose(disposing); }
      public override bool CanRead => true; public override bool CanWrite => true; public override bool CanSeek => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
      public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
      public override void Write(byte[] b, int o, int n) => WriteAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult(); public override void Flush() { } public override long Seek(long n, SeekOrigin o) => throw new NotSupportedException(); public override void SetLength(long n) => throw new NotSupportedException();
      /// <summary>
      /// Routes async disposal through Dispose so both paths release the channel.
      /// </summary>
      public override ValueTask DisposeAsync() { base.Dispose(); return ValueTask.CompletedTask; }
    }
    sealed class TcpSession(Connection owner, int id, NativeQuic.QuicStream stream) : Session(owner, id)
    {
      public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => stream.ReadAsync(buffer, ct);
      bool writeEnded;
      /// <summary>
      /// Every write is paced first. After EndWrite, later writes throw HY2_CHANNEL_CLOSED.
      /// </summary>
      public override async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default)
      { if (Stopped || writeEnded) throw new IOException("HY2_CHANNEL_CLOSED"); await Owner.Pace(bytes.Length, ct); await stream.WriteAsync(bytes, ct); }
      public override Task EndWrite(CancellationToken ct) { ct.ThrowIfCancellationRequested(); writeEnded = true; return Task.CompletedTask; }
      /// <summary>
      /// The QUIC stream is disposed before the base class releases the slot.
      /// </summary>
      protected override void Dispose(bool disposing) { if (disposing) stream.Dispose(); base.Dispose(disposing); }
    }
    sealed class UdpSession : Session
    {
      readonly uint session; readonly string address; int packet;
      public readonly Channel<byte[]> Incoming;
      /// <summary>
      /// The inbox holds at most 16 datagrams; DatagramLoop drops newer ones while it is full.
      /// </summary>
      public UdpSession(Connection owner, int id, uint session, string address) : base(owner, id) { this.session = session; this.address = address; Incoming = Channel.CreateBounded<byte[]>(16); }
      public string Address => address;
      public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
      {
        // Linked to the connection's life so reads end when the connection fails.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, Owner.life.Token);
        byte[] value;
        try { value = await Incoming.Reader.ReadAsync(linked.Token); }
        catch (ChannelClosedException) { throw new IOException("HY2_UDP_CLOSED"); }
        // A datagram larger than the buffer throws instead of being truncated.
        if (value.Length > buffer.Length) throw new IOException("HY2_UDP_BUFFER");
        value.CopyTo(buffer);
        return value.Length;
      }
      public override async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default)
      {
        if (Stopped) throw new IOException("HY2_CHANNEL_CLOSED");
        // Each write gets the next packet id, which wraps after 65535 through the ushort cast. It
        // is split to the link's datagram size, and every fragment is paced.
        foreach (byte[]? fragment in HysteriaWire.Fragment(session, (ushort)Interlocked.Increment(ref packet), address, bytes.ToArray(), Owner.native.DatagramSize)) { await Owner.Pace(fragment.Length, ct); await Owner.native.SendDatagram(fragment, ct); }
      }
      public override Task EndWrite(CancellationToken ct) => Task.CompletedTask;
      protected override void Dispose(bool disposing)
      {
        // Removing the map entry makes DatagramLoop drop later datagrams for this id, and
        // completing the inbox makes pending reads throw HY2_UDP_CLOSED.
        if (disposing) { Owner.udp.TryRemove(session, out _); Incoming.Writer.TryComplete(); }
        base.Dispose(disposing);
      }
    }
  }
}
