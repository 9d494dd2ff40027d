/*
 * Runs netsh.exe from the system directory and reduces each of its output streams to a short
 * description. Both streams are read at the same time while the process runs. Each reader guesses
 * UTF-16 or a byte encoding from the first bytes, splits the stream into lines and passes them to
 * NetshEvidence.DescribeLine, keeping the first message and the first code= result. On
 * cancellation the child is killed and both readers finish before the exception goes on.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Nortavia.Core;

internal static class NetshCommand {
    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();
    /// <summary>
    /// Tries these in order: UTF-16LE with its byte-order mark stripped, UTF-16LE when bytes 1 and
    /// 3 are zero, strict UTF-8 that throws on invalid bytes, and finally the console's OEM code
    /// page once UTF-8 fails.
    /// </summary>
    private static string Decode(byte[] data) {
        if (data.AsSpan().StartsWith(Encoding.Unicode.GetPreamble())) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (data.Length >= 4 && data[1] == 0 && data[3] == 0) return Encoding.Unicode.GetString(data);
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding((int)GetOEMCP()).GetString(data); }
    }
    internal static async Task<string> Read(Stream stream, CancellationToken ct) {
        const int limit = 4096; var buffer = new byte[limit]; var line = new byte[512];
        // With end-of-stream throwing off, fewer than 4 bytes come back only when the stream ends
        // early; these bytes drive the encoding guess and are then handled as ordinary data by the
        // loop below.
        var probe = await stream.ReadAtLeastAsync(buffer.AsMemory(0, 4), 4, false, ct);
        bool little = probe >= 2 && (buffer[0] == 0xFF && buffer[1] == 0xFE || probe == 4 && buffer[1] == 0 && buffer[3] == 0);
        bool big = probe >= 2 && (buffer[0] == 0xFE && buffer[1] == 0xFF || probe == 4 && buffer[0] == 0 && buffer[2] == 0);
        int width = little || big ? 2 : 1; int pending = -1; int length = 0; long total = 0; string? message = null, code = null; bool overflow = false, nonempty = false;
        // Lines over 512 bytes are dropped but still count as non-empty; a byte-order mark read as
        // a character is trimmed here, and once both a message and a code are held, later lines
        // are no longer decoded.
        void flush() { if (overflow) nonempty = true; else if (length > 0) { if (message is null || code is null) { string text = little ? Encoding.Unicode.GetString(line, 0, length) : big ? Encoding.BigEndianUnicode.GetString(line, 0, length) : Decode(line[..length]); text = text.TrimStart('\uFEFF').Trim(); nonempty |= text.Length != 0; if (text.Length > 0) { string e = NetshEvidence.DescribeLine(text); if (e.StartsWith("code=", StringComparison.Ordinal)) { if (code is null) code = e; } else if (e is not ("REDACTED" or "EMPTY") && message is null) message = e; } } } length = 0; overflow = false; }
        // In two-byte mode pending holds the first byte of each unit until its partner arrives,
        // and bytes are stored in stream order so the matching UTF-16 decoder reads them back.
        while (probe > 0) { total += probe; for (int index = 0; index < probe; index++) { int item = buffer[index]; int codePoint = item; if (width == 2) { if (pending < 0) { pending = item; continue; } codePoint = little ? pending | item << 8 : pending << 8 | item; } if (codePoint is '\n' or '\r') flush(); else if (length + width > line.Length) overflow = true; else { if (width == 2) line[length++] = (byte)pending; line[length++] = (byte)item; } pending = -1; } probe = await stream.ReadAsync(buffer, ct); }
        // An odd trailing byte marks the last line as overflowed. A message M and a code C give
        // "M|C"; more than 8192 bytes in total adds |TRUNCATED, though the stream is still read to
        // its end.
        if (pending >= 0) overflow = true; flush(); string result = message ?? code ?? (nonempty ? "REDACTED" : "EMPTY"); if (message is not null && code is not null) result += $"|{code}"; return total > limit * 2 ? result + "|TRUNCATED" : result;
    }
    /// <summary>
    /// Each argument goes into ArgumentList, so each is quoted on its own.
    /// </summary>
    internal static Task<(int code, string stdout, string stderr)> Execute(string[] args, CancellationToken ct) { var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }; foreach (string item in args) info.ArgumentList.Add(item); return Execute(info, ct); }
    internal static async Task<(int code, string stdout, string stderr)> Execute(ProcessStartInfo info, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        // Both readers start before the wait, so neither pipe can fill up and stall the child.
        using var child = Process.Start(info) ?? throw new IOException("PROCESS_START"); var stdout = Read(child.StandardOutput.BaseStream, ct); var stderr = Read(child.StandardError.BaseStream, ct);
        // On cancellation the child is killed if it is still running, an exit that races the kill
        // is ignored, and both readers are awaited without raising their own errors before the
        // cancellation is rethrown.
        try { await child.WaitForExitAsync(ct); await Task.WhenAll(stdout, stderr); return (child.ExitCode, await stdout, await stderr); }
        catch (OperationCanceledException) { try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { } await Task.WhenAll(stdout, stderr).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing); throw; }
    }
}
