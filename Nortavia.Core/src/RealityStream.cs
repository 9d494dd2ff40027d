/*
 * Opens a client tunnel over a connected socket by sending a TLS 1.3 ClientHello whose session-id
 * field carries an encrypted identity. The server is trusted only if its certificate holds an HMAC
 * keyed from an X25519 exchange with the pinned key. CreateCore builds the stream and runs
 * Handshake, which derives the handshake keys, reads the encrypted server flight in a fixed order
 * and installs application Records for reading and sending. ReadAsync and WriteAsync then carry
 * data as TLS records, and the writing semaphore orders every write, including key-update replies
 * sent from the read path. Either direction can later switch to raw passthrough.
 */
using System.Formats.Asn1;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static Nortavia.Core.Tls13;

namespace Nortavia.Core;
public sealed class RealityStream : Stream, IHalfClose
{
    /// <summary>
    /// Owns the socket, so disposing it closes the connection; all writes go here directly.
    /// </summary>
    private readonly NetworkStream wire;
    /// <summary>
    /// Every read goes through this read-ahead wrapper, never through wire, so buffered bytes are
    /// not skipped.
    /// </summary>
    private readonly Stream input;
    /// <summary>
    /// Application-traffic record protection, null until Handshake completes, so reads and writes
    /// before then fail.
    /// </summary>
    private Records? reading, sending;
    /// <summary>
    /// Reassembles post-handshake messages that may be split across application-phase records.
    /// </summary>
    private readonly Tls13.Decoder post = new();
    /// <summary>
    /// Decrypted application data not yet returned; pendingOffset marks how much of it the caller
    /// has taken.
    /// </summary>
    private byte[] pending = [];
    private readonly bool coalesceInitialRequest;
    /// <summary>
    /// Sealed client Finished flight held back in coalescing mode; the first WriteFlight sends and
    /// clears it.
    /// </summary>
    private byte[]? initialFlightPrefix;
    private int pendingOffset;
    private bool directRead, directWrite, readEnded, writeEnded, disposed;
    /// <summary>
    /// Single permit, so records are sealed and written one at a time and sequence numbers stay in
    /// wire order.
    /// </summary>
    private readonly SemaphoreSlim writing = new(1);
    public string HandshakeProfile { get; private set; } = "native";
    public int NegotiatedCipherSuite { get; private set; }

    private RealityStream(Socket socket, bool coalesceInitialRequest = false)
    {
        this.coalesceInitialRequest = coalesceInitialRequest;
        wire = new NetworkStream(socket, true);
        input = new ReadAheadStream(wire);
    }

    public static Task<RealityStream> Create(Socket socket, string sni, byte[] pin, string shortId, CancellationToken ct, string fingerprint = "", int? onlySuite = null)
        => CreateCore(socket, sni, pin, shortId, ct, fingerprint, onlySuite, false);
    internal static Task<RealityStream> CreateForInitialRequest(Socket socket, string sni, byte[] pin, string shortId, CancellationToken ct, string fingerprint = "", int? onlySuite = null)
        => CreateCore(socket, sni, pin, shortId, ct, fingerprint, onlySuite, true);
    /// <summary>
    /// On any handshake failure the half-built stream is disposed, which also closes the socket,
    /// before the exception is rethrown.
    /// </summary>
    private static async Task<RealityStream> CreateCore(Socket socket, string sni, byte[] pin, string shortId, CancellationToken ct, string fingerprint, int? onlySuite, bool coalesceInitialRequest)
    {
        var r = new RealityStream(socket, coalesceInitialRequest);
        try
        {
            await r.Handshake(sni, pin, shortId, ct, fingerprint, onlySuite);
            return r;
        }
        catch
        {
            await r.DisposeAsync();
            throw;
        }
    }
    /// <summary>
    /// Returns the 5-byte header together with the body because Records.Open takes the whole
    /// record; e.g. header 17 03 03 00 20 gives a 37-byte array.
    /// </summary>
    async Task<byte[]> Record(CancellationToken ct)
    {
        var h = new byte[5];
        await input.ReadExactlyAsync(h, ct);
        var len = IpPacket.U16(h, 3);
        // Only version bytes 3,3 are accepted, and 16640 is the TLS 1.3 ciphertext limit (16384
        // plus 256).
        if (h[1] != 3 || h[2] != 3 || len > 16640)
            throw new InvalidDataException("TLS_RECORD_HEADER");
        var r = new byte[len + 5];
        h.CopyTo(r, 0);
        await input.ReadExactlyAsync(r.AsMemory(5), ct);
        return r;
    }
    async Task Handshake(string sni, byte[] pin, string shortId, CancellationToken ct, string fingerprint, int? onlySuite)
    {
        // SNI must be 1 to 253 printable ASCII characters without spaces, the pin a 32-byte key,
        // and shortId an even number of hex digits up to 16, including none.
        if (sni.Length is > 253 or 0 || sni.Any(c => c < 33 || c > 126) || pin.Length != 32 || !Regex.IsMatch(shortId, "^([a-fA-F0-9]{2}){0,8}$"))
            throw new InvalidDataException("REALITY_OPTIONS");
        using var key = new X25519Key();
        // The first 20 random bytes salt the auth key, and the last 12 become the AES-GCM nonce
        // for the identity.
        var random = RandomNumberGenerator.GetBytes(32);
        var shared = key.Shared(pin);
        var auth = ExpandRaw(Hmac(random[..20], shared, 4865), Encoding.ASCII.GetBytes("REALITY"), 32, 4865);
        CryptographicOperations.ZeroMemory(shared);
        try
        {
            var hello = ClientHelloProfile.Hello(sni, random, key.PublicKey, fingerprint, onlySuite);
            // Identity layout: bytes 0 and 1 are 1, bytes 2 and 3 stay zero, the Unix time in
            // seconds sits at offset 4, and shortId fills from offset 8 with trailing zeros left
            // when it is shorter than 8 bytes.
            var identityPlain = new byte[16];
            identityPlain[0] = 1; identityPlain[1] = 1;
            IpPacket.Put32(identityPlain, 4, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Convert.FromHexString(shortId).CopyTo(identityPlain.AsSpan(8));
            var identity = new byte[32];
            // The 16-byte ciphertext plus 16-byte tag make the 32-byte identity, and the hello as
            // it stands before the identity is copied in is the associated data, so these two
            // steps cannot be swapped.
            using (var aead = new AesGcm(auth, 16)) aead.Encrypt(random.AsSpan(20), identityPlain, identity.AsSpan(0, 16), identity.AsSpan(16), hello);
            // Offset 39 is the legacy session-id body: 4-byte handshake header, 2-byte version,
            // 32-byte random and 1 length byte.
            identity.CopyTo(hello, 39);
            await wire.WriteAsync(Join([22, 3, 1, (byte) (hello.Length >> 8), (byte) hello.Length], hello), ct);
            var serverRecords = new Tls13.Decoder();
            Message? server = null;
            // The ServerHello may arrive split over up to 8 records, but it must be the only
            // message and must end exactly at a record boundary.
            for (var attempt = 0; attempt < 8 && server is null; attempt++)
            {
                var r = await Record(ct);
                if (r[0] != 22) throw new InvalidDataException("TLS_EXPECTED_HELLO");
                var parsed = serverRecords.Append(r[5..]);
                if (parsed.Count > 0)
                {
                    if (parsed.Count != 1 || serverRecords.Incomplete) throw new InvalidDataException("TLS_HELLO_BOUNDARY");
                    server = parsed[0];
                }
            }
            if (server is null || server.Type != 2) throw new InvalidDataException("TLS_HELLO_MISSING");
            var c = new Cursor(server.Body);
            if (c.Number(2) != 0x0303) throw new InvalidDataException("TLS_VERSION");
            // Matching this fixed 32-byte server random is refused as a retry request, which this
            // client does not handle.
            if (c.Take(32).SequenceEqual(Convert.FromHexString("CF21AD74E59A6111BE1D8C021E65B891C2A211167ABB8C5E079E09E2C8A8339C")))
                throw new InvalidDataException("TLS_RETRY_UNSUPPORTED");
            // The server must echo the encrypted identity as its session id.
            if (!c.Vector(1).SequenceEqual(identity)) throw new InvalidDataException("TLS_SERVER_SELECTION");
            var suite = c.Number(2); HashSize(suite);
            // The suite must match onlySuite when one is given, and the compression byte must be
            // zero.
            if ((onlySuite is not null && suite != onlySuite.Value) || c.Number(1) != 0) throw new InvalidDataException("TLS_SERVER_SELECTION");
            var extensions = Extensions(c.Vector(2)); c.End();
            // Exactly two extensions are allowed: supported_versions naming TLS 1.3 (3,4) and
            // key_share.
            if (extensions.Count != 2 || !extensions.TryGetValue(43, out var version) || !version.SequenceEqual(new byte[] { 3, 4 }) ||
                !extensions.TryGetValue(51, out var shareValue)) throw new InvalidDataException("TLS_SERVER_EXTENSIONS");
            c = new Cursor(shareValue);
            if (c.Number(2) != 29) throw new InvalidDataException("TLS_KEY_GROUP");
            var serverKey = c.Vector(2); c.End();
            var transcript = Join(hello, server.Encode());
            var dhe = key.Shared(serverKey);
            // Handshake keys come from the X25519 secret and the transcript of ClientHello plus
            // ServerHello.
            using var schedule = Schedule.Make(dhe, transcript, suite);
            CryptographicOperations.ZeroMemory(dhe);
            using var input = new Records(schedule.Server, suite);
            using var output = new Records(schedule.Client, suite);
            // stage 0 expects EncryptedExtensions (8), 1 a Certificate (11 or compressed 25), 2
            // CertificateVerify (15), 3 Finished (20), and 4 means done; ccs counts
            // change_cipher_spec records.
            var stage = 0; var ccs = 0;
            var alpsNegotiated = false;
            byte[]? certificateKey = null;
            // Caps the server flight at 64 records; one record may carry several messages and one
            // message may span records.
            for (var step = 0; step < 64 && stage != 4; step++)
            {
                var r = await Record(ct);
                // Up to two exact compatibility change_cipher_spec records are skipped
                // unencrypted; any other form or a third one fails.
                if (r[0] == 20 && ++ccs <= 2 && r.SequenceEqual(new byte[] { 20, 3, 3, 0, 1, 1 })) continue;
                if (r[0] == 20) throw new InvalidDataException("TLS_CCS");
                var m = input.Open(r);
                if (m.Type != 22) throw new InvalidDataException("TLS_HANDSHAKE_TYPE");
                foreach (var parsed in serverRecords.Append(m.Body))
                {
                    if (stage == 0 && parsed.Type == 8)
                    {
                        alpsNegotiated = ClientHelloProfile.ServerExtensions(parsed.Body, fingerprint);
                        stage = 1;
                    }
                    else if (stage == 1 && parsed.Type is 11 or 25)
                    {
                        if (parsed.Type == 25 && !ClientHelloProfile.Browser(fingerprint))
                            throw new InvalidDataException("TLS_UNOFFERED_CERT_COMPRESSION");
                        // The returned Ed25519 key is what the CertificateVerify step below checks
                        // against.
                        certificateKey = Certificate(parsed.Type == 25 ? CertificateCompression.Decode(parsed.Body) : parsed.Body, auth);
                        stage = 2;
                    }
                    else if (stage == 2 && parsed.Type == 15)
                    {
                        var signatureCursor = new Cursor(parsed.Body);
                        if (signatureCursor.Number(2) != 0x0807) throw new InvalidDataException("TLS_SIGNATURE_SCHEME");
                        var signature = signatureCursor.Vector(2); signatureCursor.End();
                        // Builds the TLS 1.3 signed content: 64 spaces, the context string, a zero
                        // byte and the transcript hash, which at this stage ends with the
                        // Certificate message.
                        var signed = Join([.. Enumerable.Repeat((byte) 32, 64)], "TLS 1.3, server CertificateVerify"u8.ToArray(), [0], Hash(transcript, suite));
                        if (!Ed25519.Verify(certificateKey!, signed, signature)) throw new CryptographicException("TLS_CERTIFICATE_VERIFY");
                        stage = 3;
                    }
                    else if (stage == 3 && parsed.Type == 20)
                    {
                        // The expected Finished covers the transcript through CertificateVerify
                        // and is compared in constant time.
                        if (!CryptographicOperations.FixedTimeEquals(parsed.Body, Finished(schedule.Server, transcript, suite))) throw new CryptographicException("TLS_FINISHED");
                        stage = 4;
                    }
                    else throw new InvalidDataException("TLS_HANDSHAKE_ORDER");
                    // Each message joins the transcript only after its check, so every check sees
                    // the transcript up to the previous message.
                    transcript = Join(transcript, parsed.Encode());
                    if (transcript.Length > 262144) throw new InvalidDataException("TLS_TRANSCRIPT_LIMIT");
                }
            }
            if (stage != 4 || serverRecords.Incomplete) throw new InvalidDataException("TLS_FINISHED_MISSING");
            // Application secrets use the transcript ending at the server Finished, before the
            // client's own messages are added.
            var app = schedule.Application(transcript);
            var clientOutsideTranscript = ClientHelloProfile.ClientExtensions(alpsNegotiated);
            transcript = Join(transcript, clientOutsideTranscript);
            // The flight is a compatibility change_cipher_spec followed by one sealed handshake
            // record holding the client messages and a Finished that covers them.
            var initialFlight = Join([20, 3, 3, 0, 1, 1], output.Seal([.. clientOutsideTranscript, .. new Message(20, Finished(schedule.Client, transcript, suite)).Encode()], 22));
            if (coalesceInitialRequest) initialFlightPrefix = initialFlight;
            else await wire.WriteAsync(initialFlight, ct);
            reading = new Records(app.Server, suite);
            sending = new Records(app.Client, suite);
            // Secrets are cleared once both application Records are built.
            CryptographicOperations.ZeroMemory(app.Server);
            CryptographicOperations.ZeroMemory(app.Client);
            NegotiatedCipherSuite = suite;
            HandshakeProfile = ClientHelloProfile.Name(fingerprint);
        }
        finally { CryptographicOperations.ZeroMemory(auth); }
    }
    /// <summary>
    /// Parses the Certificate message and returns the leaf's 32-byte public key, but only if the
    /// certificate's 64-byte signature field equals HMAC-SHA512 of that key under auth.
    /// </summary>
    static byte[] Certificate(byte[] bytes, byte[] auth)
    {
        var c = new Cursor(bytes);
        if (c.Vector(1).Length != 0) throw new InvalidDataException("TLS_CERT_CONTEXT");
        var entries = new Cursor(c.Vector(3)); c.End();
        var certificate = entries.Vector(3);
        // Only the first entry is examined; it must be 1 to 65536 bytes.
        if (certificate.Length is > 65536 or 0) throw new InvalidDataException("TLS_CERT_SIZE");
        Extensions(entries.Vector(2));
        // Later chain entries are read and dropped; with i starting at 1, at most 8 entries in all
        // are accepted.
        for (var i = 1; entries.Remaining > 0; i++)
        {
            if (i >= 8) throw new InvalidDataException("TLS_CERT_CHAIN");
            entries.Vector(3);
            Extensions(entries.Vector(2));
        }
        try
        {
            var der = new AsnReader(certificate, AsnEncodingRules.DER);
            var certificateSequence = der.ReadSequence();
            der.ThrowIfNotEmpty();
            var tbs = certificateSequence.ReadSequence();
            var outerAlgorithm = certificateSequence.ReadSequence();
            if (outerAlgorithm.ReadObjectIdentifier() != "1.3.101.112") throw new CryptographicException("REALITY_CERT_ALGORITHM");
            outerAlgorithm.ThrowIfNotEmpty();
            var signature = certificateSequence.ReadBitString(out var unusedSignature);
            certificateSequence.ThrowIfNotEmpty();
            if (unusedSignature != 0 || signature.Length != 64) throw new CryptographicException("REALITY_CERT_SIGNATURE");
            // Skips the optional explicit version, then serial, signature algorithm, issuer,
            // validity and subject, leaving SubjectPublicKeyInfo.
            if (tbs.PeekTag().TagClass == TagClass.ContextSpecific) tbs.ReadEncodedValue();
            for (var i = 0; i < 5; i++) tbs.ReadEncodedValue();
            var subject = tbs.ReadSequence();
            var keyAlgorithm = subject.ReadSequence();
            if (keyAlgorithm.ReadObjectIdentifier() != "1.3.101.112") throw new CryptographicException("REALITY_CERT_KEY");
            keyAlgorithm.ThrowIfNotEmpty();
            var publicKey = subject.ReadBitString(out var unusedKey);
            subject.ThrowIfNotEmpty();
            if (unusedKey != 0 || publicKey.Length != 32 || !CryptographicOperations.FixedTimeEquals(signature, HMACSHA512.HashData(auth, publicKey)))
                throw new CryptographicException("REALITY_SERVER_AUTH");
            return publicKey;
        }
        catch (AsnContentException) { throw new CryptographicException("REALITY_CERT_DER"); }
    }
    /// <summary>
    /// Switching is refused while plaintext or a partial post-handshake message is buffered, since
    /// those bytes would otherwise be lost.
    /// </summary>
    public void SwitchReadToDirect()
    {
        if (pending.Length != 0 || post.Incomplete) throw new InvalidDataException("VISION_READ_BOUNDARY");
        directRead = true;
    }
    public void SwitchWriteToDirect() => directWrite = true;
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        // Loops because alerts, key updates, tickets and empty application records produce no
        // data; after readEnded the method returns 0.
        while (pending.Length == 0 && !readEnded)
        {
            if (directRead) return await input.ReadAsync(buffer, ct);
            var records = reading!;
            var r = await Record(ct);
            var m = records.Open(r);
            if (m.Type == 23)
            {
                // Application data may not arrive in the middle of a split handshake message.
                if (post.Incomplete) throw new InvalidDataException("TLS_POST_BOUNDARY");
                pending = m.Body; pendingOffset = 0;
                continue;
            }
            if (m.Type == 21)
            {
                // Only close_notify at level 1 or 2 ends reading cleanly; any other alert raises
                // IOException.
                if (!m.Body.SequenceEqual(new byte[] { 1, 0 }) && !m.Body.SequenceEqual(new byte[] { 2, 0 })) throw new IOException("TLS_ALERT");
                readEnded = true;
                continue;
            }
            var messages = post.Append(m.Body);
            foreach (var i in messages)
            {
                if (i.Type == 24)
                {
                    // KeyUpdate must carry one byte, 0 or 1, and end on a record boundary; read
                    // keys rotate at once.
                    if (i.Body.Length != 1 || i.Body[0] > 1 || post.Incomplete) throw new InvalidDataException("TLS_KEY_UPDATE");
                    reading!.Update();
                    // A value of 1 requests an update, so a KeyUpdate(0) is sealed under the old
                    // send keys before the send keys rotate, with the write lock held.
                    if (i.Body[0] == 1)
                    {
                        await writing.WaitAsync(ct);
                        try { await wire.WriteAsync(sending!.Seal(new Message(24, new byte[1]).Encode(), 22), ct); sending.Update(); }
                        finally { writing.Release(); }
                    }
                }
                else if (i.Type != 4 || i.Body.Length > 8192) throw new InvalidDataException("TLS_POST_HANDSHAKE");
            }
        }
        // Copies as much pending data as fits; e.g. 3000 pending and a 1024-byte buffer return
        // 1024 three times, then 952, then pending resets.
        var count = Math.Min(buffer.Length, pending.Length - pendingOffset);
        pending.AsMemory(pendingOffset, count).CopyTo(buffer);
        pendingOffset += count;
        if (pendingOffset == pending.Length) { pending = []; pendingOffset = 0; }
        return count;
    }
    private ValueTask WriteFlight(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        var prefix = initialFlightPrefix;
        // With no held flight the bytes go straight to the wire; otherwise the flight and the
        // first payload leave in one write.
        if (prefix is null) return wire.WriteAsync(bytes, ct);
        initialFlightPrefix = null;
        var payload = new byte[prefix.Length + bytes.Length];
        prefix.CopyTo(payload, 0);
        bytes.CopyTo(payload.AsMemory(prefix.Length));
        return wire.WriteAsync(payload, ct);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default)
    {
        await writing.WaitAsync(ct);
        try
        {
            if (writeEnded || disposed) throw new IOException("REALITY_CLOSED");
            if (directWrite) { await WriteFlight(bytes, ct); return; }
            // Plaintext is sealed in 16384-byte records, the TLS maximum; e.g. 40000 bytes become
            // records of 16384, 16384 and 7232.
            for (var i = 0; i < bytes.Length; i += 16384)
                await WriteFlight(sending!.Seal(bytes.Slice(i, Math.Min(16384, bytes.Length - i)).ToArray(), 23), ct);
        }
        finally { writing.Release(); }
    }
    /// <summary>
    /// Sends close_notify unless writes are direct, then half-closes the socket; a second call does
    /// nothing.
    /// </summary>
    public async Task EndWrite(CancellationToken ct)
    {
        await writing.WaitAsync(ct);
        try
        {
            if (writeEnded) return;
            writeEnded = true;
            if (!directWrite) await WriteFlight(sending!.Seal([1, 0], 21), ct);
            wire.Socket.Shutdown(SocketShutdown.Send);
        }
        finally { writing.Release(); }
    }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    /// <summary>
    /// The synchronous Read and Write block on their async versions.
    /// </summary>
    public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] b, int o, int n) => WriteAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
    public override void Flush() { }
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
    /// <summary>
    /// The disposed flag makes repeat calls do nothing and makes later writes fail.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            input.Dispose(); wire.Dispose();
            reading?.Dispose(); sending?.Dispose();
        }
        base.Dispose(disposing);
    }
    public override ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
