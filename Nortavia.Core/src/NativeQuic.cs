/*
 * Wraps a bundled native QUIC library behind an async client: Connect opens a native client handle
 * and polls its status until it is ready or fails, waking on native callbacks between polls.
 * Native callbacks receive a GCHandle pointer to the managed object and only release one-slot
 * semaphores. So every accept, read, datagram and write call first polls the native side with a
 * zero timeout and awaits the matching semaphore only when nothing is ready. One lock per object
 * serialises native calls against disposal, and disposal wakes every waiter so it sees the
 * disposed state. Negative native results become IOExceptions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Nortavia.Core;

public sealed class NativeQuic : IAsyncDisposable {
    /// <summary>
    /// Signature of the native callbacks: context is the GCHandle pointer given at registration,
    /// and kind selects which waiter to wake.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Notify(nint context, int kind);

    private const string Dll = "nortaviaPlatform.dll";
    /// <summary>
    /// Kept in static fields so the delegates stay reachable for as long as native code may call
    /// them; one pair serves every instance because the target object is recovered from the context
    /// pointer.
    /// </summary>
    private static readonly Notify ConnectionNotification = OnConnection, StreamNotification = OnStream;
    /// <summary>
    /// Release throws when the semaphore already holds its single count or has been disposed. Both
    /// are ignored because a pending count already wakes the next waiter, and a late callback must
    /// not throw into native code.
    /// </summary>
    private static void Pulse(SemaphoreSlim signal) {
        try { signal.Release(); } catch (System.Threading.SemaphoreFullException) { } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Kind 3 wakes Accept, kind 4 wakes ReadDatagram, and any other kind wakes the waiter used by
    /// Connect and ConfirmClosed. All exceptions are swallowed, including the one thrown once the
    /// context handle has been freed, so none reach the native caller.
    /// </summary>
    private static void OnConnection(nint pointer, int kind) {
        try {
            var self = (NativeQuic)GCHandle.FromIntPtr(pointer).Target!;
            Pulse(kind switch { 3 => self.incoming, 4 => self.datagram, _ => self.connected });
        } catch (Exception) { }
    }
    /// <summary>
    /// Kind 2 wakes a writer blocked in Send; every other kind wakes ReadAsync.
    /// </summary>
    private static void OnStream(nint pointer, int kind) {
        try {
            var self = (QuicStream)GCHandle.FromIntPtr(pointer).Target!;
            Pulse(kind == 2 ? self.writable : self.readable);
        } catch (Exception) { }
    }
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private static extern nint lgq_open(string remote, ushort port, string sni, string? local, uint index, out int error);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void lgq_close(nint client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void lgq_begin_close(nint client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint lgq_open_stream(nint client, int uni, out int error);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint lgq_accept(nint client, uint timeout);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_status(nint client, out int error);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void lgq_notify(nint client, Notify callback, nint context);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void lgq_notify_stream(nint stream, Notify callback, nint context);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void lgq_close_stream(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_read(nint stream, byte[] bytes, int size, uint timeout);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_write(nint stream, byte[] bytes, uint size, int fin);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_send_datagram(nint client, byte[] bytes, uint size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_read_datagram(nint client, byte[] bytes, int size, uint timeout);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int lgq_datagram_size(nint client);
    /// <summary>
    /// Loads the library only from the native folder under the application base directory; for
    /// other library names it returns zero, so default probing handles them.
    /// </summary>
    static NativeQuic() => NativeLibrary.SetDllImportResolver(typeof(NativeQuic).Assembly, (name, assembly, path) => name != Dll ? IntPtr.Zero : NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "native", Dll)));

    private readonly object gate = new();
    /// <summary>
    /// Each semaphore has a maximum count of one, so any number of notifications collapse into one
    /// pending wake-up; waiters therefore re-poll the native state after every wake.
    /// </summary>
    private readonly SemaphoreSlim connected = new(0, 1), incoming = new(0, 1), datagram = new(0, 1);
    /// <summary>
    /// Holds open streams keyed by native handle so DisposeAsync can close them before closing the
    /// client; each stream removes itself when disposed.
    /// </summary>
    private readonly ConcurrentDictionary<nint, QuicStream> streams = new();

    private nint handle;
    /// <summary>
    /// Keeps this object reachable through the native callback context until DisposeAsync frees it.
    /// </summary>
    private GCHandle context;
    private bool disposed;

    /// <summary>
    /// The GCHandle is allocated before registration because its pointer is the context that
    /// OnConnection dereferences.
    /// </summary>
    private NativeQuic(nint handle) {
        this.handle = handle;
        this.context = GCHandle.Alloc(this);
        lgq_notify(handle, ConnectionNotification, GCHandle.ToIntPtr(context));
    }

    /// <summary>
    /// Waits at most 200 ms in total. Each wake re-checks Closed using only the remaining time; for
    /// example, a pulse after 150 ms leaves 50 ms for the next wait. A timeout or an expired
    /// deadline returns whatever Closed reports at that moment.
    /// </summary>
    internal async Task<bool> ConfirmClosed(CancellationToken ct) {
        var deadline = Environment.TickCount64 + 200;
        while (!Closed) {
            var left = (int)(deadline - Environment.TickCount64);
            if (left <= 0 || !await connected.WaitAsync(left, ct)) return Closed;
        }
        return true;
    }

    /// <summary>
    /// The disposed test comes first, so lgq_status is never called with the zeroed handle left
    /// after disposal.
    /// </summary>
    internal bool Closed {
        get { lock (gate) return disposed || lgq_status(handle, out _) < 0; }
    }

    private void Alive() {
        if (disposed) throw new ObjectDisposedException(nameof(NativeQuic));
    }

    /// <summary>
    /// Only status 1 completes the connection. A negative status reports the native error, and any
    /// other status waits for a connection notification. On any failure or cancellation, the partly
    /// built client is disposed before rethrowing, so neither the native handle nor the GCHandle is
    /// left behind.
    /// </summary>
    public static async Task<NativeQuic> Connect(string address, int port, string sni, string? local, int index, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var handle = lgq_open(address, (ushort)port, sni, local, (uint)index, out var error);
        if (handle == IntPtr.Zero) {
            // Check throws only for a negative error; otherwise the generic QUIC_OPEN exception
            // follows.
            Check(error);
            throw new IOException("QUIC_OPEN");
        }
        var self = new NativeQuic(handle);
        try {
            while (true) {
                ct.ThrowIfCancellationRequested();
                var status = lgq_status(handle, out error);
                if (status == 1) return self;
                if (status < 0) {
                    Check(error);
                    throw new IOException("QUIC_CLOSED");
                }
                await self.connected.WaitAsync(ct);
            }
        } catch {
            await self.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The stream is created and registered under the connection lock, so a concurrent DisposeAsync
    /// either finds it in the dictionary or has already made Alive throw.
    /// </summary>
    public QuicStream Open(bool unidirectional = false) {
        lock (gate) {
            Alive();
            var handle = lgq_open_stream(this.handle, unidirectional ? 1 : 0, out var error);
            if (handle == IntPtr.Zero) {
                Check(error);
                throw new IOException("QUIC_STREAM_OPEN");
            }
            var stream = new QuicStream(this, handle);
            streams.TryAdd(handle, stream);
            return stream;
        }
    }

    /// <summary>
    /// Polls under the lock, then waits outside it for an incoming-stream pulse. The status check
    /// turns a closed connection into an exception instead of an endless wait. After disposal, the
    /// pulse wakes the loop and Alive throws ObjectDisposedException.
    /// </summary>
    public async Task<QuicStream> Accept(CancellationToken ct) {
        while (true) {
            lock (gate) {
                Alive();
                var handle = lgq_accept(this.handle, 0);
                if (handle != IntPtr.Zero) {
                    var stream = new QuicStream(this, handle);
                    streams.TryAdd(handle, stream);
                    return stream;
                }
                if (lgq_status(this.handle, out _) < 0) throw new IOException("QUIC_CLOSED");
            }
            await incoming.WaitAsync(ct);
        }
    }

    public int DatagramSize {
        get { lock (gate) { Alive(); return lgq_datagram_size(handle); } }
    }

    /// <summary>
    /// Sends synchronously under the lock and returns an already-completed task; only a negative
    /// native result throws.
    /// </summary>
    public Task SendDatagram(byte[] bytes, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        lock (gate) {
            Alive();
            Check(lgq_send_datagram(handle, bytes, (uint)bytes.Length));
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// The 65,535-byte buffer is reused across polls, and the result is copied to an array of exact
    /// length; for example, a 1,200-byte datagram returns bytes[..1200]. A result of -1 waits for a
    /// kind-4 pulse, and any other negative value throws.
    /// </summary>
    public async Task<byte[]> ReadDatagram(CancellationToken ct) {
        var bytes = new byte[65_535];
        while (true) {
            int size;
            lock (gate) {
                Alive();
                size = lgq_read_datagram(handle, bytes, bytes.Length, 0);
            }
            if (size >= 0) return bytes[..size];
            if (size != -1) throw new IOException("QUIC_DATAGRAM_CLOSED");
            await datagram.WaitAsync(ct);
        }
    }

    /// <summary>
    /// Returns at once on a second call. Streams are disposed after lgq_begin_close and while the
    /// client still exists. The enumeration tolerates each stream removing itself from the
    /// dictionary during the loop. The context is freed before the pulses, so later callbacks are
    /// ignored, and the pulses wake blocked waiters so Alive throws for them.
    /// </summary>
    public ValueTask DisposeAsync() {
        lock (gate) {
            if (disposed) return ValueTask.CompletedTask;
            disposed = true;
            lgq_begin_close(handle);
            foreach (var stream in streams.Values) stream.Dispose();
            lgq_close(handle);
            handle = IntPtr.Zero;
            context.Free();
            Pulse(connected);
            Pulse(incoming);
            Pulse(datagram);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Non-negative values pass. Negative values are formatted as the eight hex digits of their
    /// bits; for example, -1 gives QUIC_PLATFORM_FFFFFFFF. The listed codes also carry an
    /// AuthenticationException with the same message as the inner exception.
    /// </summary>
    private static void Check(int status) {
        if (status >= 0) return;
        var code = unchecked((uint)status);
        var message = $"QUIC_PLATFORM_{status:X8}";
        if (code is >= 0x8041012A and <= 0x8041012E or 0x80410130 or 0x80410174 or 0x800B0101 or 0x800B0109 or 0x800B010F)
            throw new IOException(message, new System.Security.Authentication.AuthenticationException(message));
        throw new IOException(message);
    }

    /// <summary>
    /// Adapts one native stream to Stream using the same poll-then-wait pattern, with readable and
    /// writable pulsed by OnStream; writeGate keeps chunks from concurrent writes from
    /// interleaving.
    /// </summary>
    public sealed class QuicStream : Stream, IHalfClose {
        private readonly NativeQuic owner;
        private readonly object gate = new();
        private readonly SemaphoreSlim writeGate = new(1);
        /// <summary>
        /// Internal so that the static OnStream callback can release them.
        /// </summary>
        internal readonly SemaphoreSlim readable = new(0, 1), writable = new(0, 1);
        private nint handle;
        private GCHandle context;
        private bool disposed;

        internal QuicStream(NativeQuic owner, nint handle) {
            this.owner = owner;
            this.handle = handle;
            context = GCHandle.Alloc(this);
            lgq_notify_stream(handle, StreamNotification, GCHandle.ToIntPtr(context));
        }

        /// <summary>
        /// Reads at most 64 KiB per call into a temporary array, then copies the data to the
        /// caller. A native count of 0 is returned as is, which Stream callers read as end of
        /// stream. A count of -1 waits for a readable pulse, and other negatives throw.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) {
            if (buffer.Length == 0) return 0;
            var bytes = new byte[Math.Min(buffer.Length, 65_536)];
            while (true) {
                int count;
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException(nameof(QuicStream));
                    count = lgq_read(handle, bytes, bytes.Length, 0);
                }
                if (count >= 0) {
                    bytes.AsMemory(0, count).CopyTo(buffer);
                    return count;
                }
                if (count != -1) throw new IOException("QUIC_STREAM_ABORTED");
                await readable.WaitAsync(ct);
            }
        }

        /// <summary>
        /// A result of 1 means the write must be retried after a writable pulse, resending the same
        /// array and fin flag. Any other result goes through Check, so a non-negative result ends
        /// the call and a negative one throws.
        /// </summary>
        private async Task Send(byte[] bytes, bool fin, CancellationToken ct) {
            while (true) {
                ct.ThrowIfCancellationRequested();
                int result;
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException(nameof(QuicStream));
                    result = lgq_write(handle, bytes, (uint)bytes.Length, fin ? 1 : 0);
                }
                if (result != 1) {
                    Check(result);
                    return;
                }
                await writable.WaitAsync(ct);
            }
        }

        /// <summary>
        /// Splits the data into 16 KiB chunks, each copied to its own array; for example, 40,000
        /// bytes go out as 16,384, 16,384 and 7,232. writeGate is held across all chunks, and an
        /// empty buffer sends nothing.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default) {
            await writeGate.WaitAsync(ct);
            try { for (var offset = 0; offset < bytes.Length; offset += 16_384) await Send(bytes.Slice(offset, Math.Min(16_384, bytes.Length - offset)).ToArray(), false, ct); }
            finally { writeGate.Release(); }
        }

        /// <summary>
        /// Sends zero bytes with the fin flag, ending the sending side while reads continue.
        /// </summary>
        public Task EndWrite(CancellationToken ct) => WriteFinal([], ct);

        internal async Task WriteFinal(byte[] data, CancellationToken ct) {
            await writeGate.WaitAsync(ct);
            try { await Send(data, true, ct); }
            finally { writeGate.Release(); }
        }

        /// <summary>
        /// Runs only once, under the stream lock. It removes the stream from the owner's
        /// dictionary, closes and zeroes the native handle, and frees the context. The pulses then
        /// wake any blocked reader or writer, so it throws ObjectDisposedException.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                lock (gate) {
                    if (disposed) return;
                    disposed = true;
                    owner.streams.TryRemove(handle, out _);
                    lgq_close_stream(handle);
                    handle = IntPtr.Zero;
                    context.Free();
                    Pulse(readable);
                    Pulse(writable);
                }
            }
            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync() {
            Dispose();
            return ValueTask.CompletedTask;
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// The synchronous overloads block on the async versions.
        /// </summary>
        public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] b, int o, int n) => WriteAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
        public override void Flush() { }
        public override long Seek(long n, SeekOrigin o) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
    }
}
