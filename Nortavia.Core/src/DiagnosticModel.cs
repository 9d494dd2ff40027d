/*
 * Captures a report into a fingerprinted draft, uploads it and tracks its receipt locally. Capture
 * refuses link schemes and credential-like keys, prefixes an id and timestamp, and hashes the
 * result. Send rechecks that hash, saves the receipt as Sending, posts the payload and saves the
 * acknowledged or unconfirmed result. DiagnosticJournal stores at most 16 receipts under one key
 * and revalidates them on every read. Reconcile confirms a receipt by finding server content with
 * the same id and hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nortavia.Core;

public sealed record DiagnosticReceipt(string Id, string Owner, string Hash, DateTimeOffset Created, DiagnosticState State, string? ServerId = null, string? TicketNo = null)
{
    // Validate server identifiers.
    public static bool ServerIdentity(string? value) => value is not null && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,128}$");

    public string Status => State switch
    {
        DiagnosticState.Local => "仅本地生成，尚未上传",
        DiagnosticState.Sending => "正在发送，等待服务端确认",
        DiagnosticState.Received => "服务端已收到",
        _ => "接收状态未确认"
    };

    // Accept only confirmed identity.
    public DiagnosticReceipt Acknowledged(string? id, string? number) => !ServerIdentity(id)
        ? this with { State = DiagnosticState.Unconfirmed, ServerId = null, TicketNo = null }
        : this with { State = DiagnosticState.Received, ServerId = id, TicketNo = ServerIdentity(number) ? number : null };

    // Preserve incomplete sends.
    public DiagnosticReceipt Restore() => (State == DiagnosticState.Sending || !Enum.IsDefined(State)) ? this with { State = DiagnosticState.Unconfirmed } : this;
    // Reject unsafe saved content.
    public void Validate() {
        // Id must be LGD- plus 32 lowercase hex digits, as Capture builds it; Owner and Hash must
        // be 64 lowercase hex digits, the size of a SHA-256 hex digest; a Received receipt must
        // also carry a valid server id.
        if (!Regex.IsMatch(Id, "^LGD-[a-f0-9]{32}$") || !Regex.IsMatch(Owner, "^[a-f0-9]{64}$") || !Regex.IsMatch(Hash, "^[a-f0-9]{64}$") || (State == DiagnosticState.Received && !ServerIdentity(ServerId))) throw new InvalidDataException("DIAGNOSTIC_RECEIPT_INVALID");
    }
}

public sealed record DiagnosticDraft(DiagnosticReceipt Receipt, string Payload)
{
    // Fingerprint content.
    public static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// The journal part is given a limit of 3900 minus the summary length minus one for the
    /// newline, so a 100-character summary leaves it 3799.
    /// </summary>
    public static string Report(string summary, ConnectionJournal journal) => summary + "\n" + journal.Report(3900 - summary.Length - 1);
    public static object Ticket(string payload) => new { subject = "Windows 连接诊断", content = payload, category = "CONNECTION", priority = "NORMAL" };

    // Build safe payload.
    public static DiagnosticDraft Capture(string owner, string body)
    {
        // Owner must be 64 lowercase hex digits and the body 10 to 4000 characters; an http,
        // https, vless, hy2 or hysteria2 link, or a key such as password or token followed by a
        // colon or equals sign, rejects it, case-insensitively.
        if (!Regex.IsMatch(owner, "^[a-f0-9]{64}$") || body.Length is < 10 or > 4000 || Regex.IsMatch(body, @"\b(?:https?|vless|hy2|hysteria2)://|\b(?:password|authorization|cookie|privatekey|token|pbk)\s*[:=]", RegexOptions.IgnoreCase))
            throw new InvalidDataException("DIAGNOSTIC_CONTENT_INVALID");
        var id = "LGD-" + Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow;
        // Send and Reconcile later require this diagnosticId header line; the digest covers the
        // whole payload, header included.
        var payload = "diagnosticId=" + id + "\ncapturedAt=" + created.ToString("O") + "\n" + body.Trim();
        return new DiagnosticDraft(new DiagnosticReceipt(id, owner, Digest(payload), created, DiagnosticState.Local), payload);
    }
}

public sealed class DiagnosticJournal(LocalStorage storage)
{
    private readonly object gate = new();
    // Validate saved records.
    private List<DiagnosticReceipt> ReadAll() {
        var value = storage.Secret("diagnostic-receipts");
        if (value is null) return [];
        // Reject oversized state.
        if (value.Length > 65536) throw new InvalidDataException("DIAGNOSTIC_HISTORY_SIZE");
        // Parse saved records.
        var decoded = JsonSerializer.Deserialize<List<DiagnosticReceipt>>(value) ?? throw new InvalidDataException("DIAGNOSTIC_HISTORY_INVALID");
        // Keep count bounded.
        if (decoded.Count > 16) throw new InvalidDataException("DIAGNOSTIC_HISTORY_SIZE");
        // Revalidate every record.
        foreach (var item in decoded) item.Validate();
        // A receipt left in Sending, or holding an undefined state, becomes Unconfirmed, since its
        // upload result was never recorded.
        return decoded.Select(r => r.Restore()).ToList();
    }
    public IReadOnlyList<DiagnosticReceipt> History(string owner)
    {
        lock (gate) return ReadAll().Where(r => r.Owner == owner).OrderByDescending(r => r.Created).ToArray();
    }
    public void Save(DiagnosticReceipt receipt)
    {
        lock (gate)
        {
            receipt.Validate();
            var all = ReadAll();
            // Removing by id first makes Save an upsert, so a state change overwrites the earlier
            // entry instead of duplicating it.
            all.RemoveAll(r => r.Id == receipt.Id);
            // Only the 16 newest by Created are written back, matching the limit ReadAll enforces.
            all.Add(receipt);
            // Retain bounded history.
            storage.Secret("diagnostic-receipts", JsonSerializer.Serialize(all.OrderByDescending(r => r.Created).Take(16)));
        }
    }

    // Read server acknowledgement.
    public static DiagnosticReceipt Acknowledge(DiagnosticReceipt receipt, JsonElement reply) => receipt.Acknowledged(Text(reply, "id"), Text(reply, "ticketNo"));

    // Prove exactness.
    public static DiagnosticReceipt Reconcile(DiagnosticReceipt receipt, JsonElement rows)
    {
        if (rows.ValueKind != JsonValueKind.Array) throw new InvalidDataException("DIAGNOSTIC_LOOKUP_FORMAT");
        foreach (var issue in rows.EnumerateArray())
        {
            if (issue.ValueKind != JsonValueKind.Object || !issue.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array) continue;
            foreach (var message in messages.EnumerateArray())
            {
                if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String) continue;
                // Content over 5000 characters is skipped, as Send caps the payload there; both
                // the id prefix and the hash must match, so edited content does not confirm.
                var text = content.GetString()!;
                // Match id and hash.
                if (text.Length <= 5000 && text.StartsWith("diagnosticId=" + receipt.Id + "\n", StringComparison.Ordinal) && DiagnosticDraft.Digest(text) == receipt.Hash) {
                    var item = Acknowledge(receipt, issue);
                    // The server id comes from the enclosing issue, not the message; if that issue
                    // lacks a valid id, the search continues.
                    if (item.State == DiagnosticState.Received) return item;
                }
            }
        }
        // Without a match the receipt becomes Unconfirmed, even one that was Received before.
        return receipt with { State = DiagnosticState.Unconfirmed };
    }
    // Read optional text.
    private static string? Text(JsonElement reply, string key) => reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

public sealed record DiagnosticOutcome(DiagnosticReceipt Receipt, bool Saved, string? Error);

public static class DiagnosticOperations
{
    // Bound stopwatch conversion.
    private static int CheckedElapsed(long start) => (int)Math.Min(int.MaxValue, Environment.TickCount64 - start);
    // Save state before and after the upload.
    public static async Task<DiagnosticOutcome> Send(DiagnosticDraft draft, Func<string, CancellationToken, Task<JsonElement>> post, Action<DiagnosticReceipt> save, CancellationToken ct, Action<DiagnosticReceipt>? progress = null, ConnectionTrace? trace = null)
    {
        string? error = null;
        ct.ThrowIfCancellationRequested();
        var working = draft.Receipt;
        working.Validate();
        // Only a Local draft whose payload still matches its id prefix and stored hash may be
        // sent, so a draft is not sent twice or after a change.
        if (working.State != DiagnosticState.Local || draft.Payload.Length > 5000 || !draft.Payload.StartsWith("diagnosticId=" + working.Id + "\n", StringComparison.Ordinal) || DiagnosticDraft.Digest(draft.Payload) != working.Hash)
            throw new InvalidDataException("DIAGNOSTIC_SNAPSHOT_CHANGED");
        working = working with { State = DiagnosticState.Sending };
        // Saving Sending before the request means a process stopped mid-upload is read back as
        // Unconfirmed.
        save(working); progress?.Invoke(working);
        var start = Environment.TickCount64;
        trace?.Record("DIAGNOSTIC_UPLOAD", "START");
        try
        {
            var reply = await post(draft.Payload, ct).ConfigureAwait(false);
            working = DiagnosticJournal.Acknowledge(working, reply);
            if (working.State != DiagnosticState.Received) error = "ACK_ID_MISSING";
            trace?.Record("DIAGNOSTIC_UPLOAD", error ?? "RECEIVED", null, CheckedElapsed(start));
        }
        catch (Exception exception)
        {
            working = working with { State = DiagnosticState.Unconfirmed };
            error = "REQUEST_UNCONFIRMED";
            // Any failure, cancellation included, leaves the receipt Unconfirmed instead of
            // rethrowing; the trace separates caller cancellation from timeouts and other errors.
            trace?.Record("DIAGNOSTIC_UPLOAD", ct.IsCancellationRequested ? "CANCELLED" : exception is TimeoutException or OperationCanceledException ? "TIMEOUT" : "FAIL", exception, CheckedElapsed(start));
        }
        // A failed final save reports Saved as false and replaces any upload error in the outcome.
        try { save(working); }
        catch (Exception) { return new DiagnosticOutcome(working, false, "HISTORY_UNSAVED"); }
        return new DiagnosticOutcome(working, true, error);
    }
}
