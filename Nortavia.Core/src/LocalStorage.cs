/*
 * Keeps client state as files in one directory: preferences as plain JSON, and a fixed set of
 * named secrets encrypted through the Windows data protection API. Every write goes through
 * Atomic, which writes a temporary file and renames it over the target, so readers see either the
 * old content or the new. One lock guards all file access in an instance. Because Monitor locks
 * are reentrant, compound operations such as the temporary-order and snapshot methods can call
 * Secret while holding it. Temporary orders are a JSON map from intent to key, stored as one
 * secret.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Nortavia.Core;

public sealed partial class LocalStorage
{
    private readonly string directory;

    public LocalStorage(string? directory = null)
    {
        // By default the directory is under the user's local application data, and it is created
        // if missing.
        this.directory = directory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "NortaVia", "Native");
        Directory.CreateDirectory(this.directory);
    }
    public string DirectoryPath => directory;

    private static void Atomic(string path, byte[] data)
    {
        // The temporary file sits beside the target, so the move is a rename within one volume,
        // and CreateNew fails instead of reusing an existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(data); output.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }

    private readonly object gate = new();
    public ClientPreferences Preferences()
    {
        lock (gate)
        {
            string path = Path.Combine(directory, "preferences.json");
            try
            {
                // A missing file, JSON null or malformed JSON yields default preferences; I/O
                // errors still propagate.
                return !File.Exists(path) ? new ClientPreferences() :
                    JsonSerializer.Deserialize<ClientPreferences>(File.ReadAllBytes(path)) ?? new ClientPreferences();
            }
            catch (JsonException) { return new ClientPreferences(); }
        }
    }
    public void Save(ClientPreferences p)
    {
        lock (gate) Atomic(Path.Combine(directory, "preferences.json"), JsonSerializer.SerializeToUtf8Bytes(p));
    }
    /// <summary>Null when the secret was never stored.</summary>
    public string? Secret(string name)
    {
        lock (gate)
        {
            string path = SecretPath(name);
            return File.Exists(path) ? Encoding.UTF8.GetString(Protect(File.ReadAllBytes(path), false)) : null;
        }
    }
    public void Secret(string name, string? value)
    {
        lock (gate)
        {
            string path = SecretPath(name);
            // A null value deletes the secret; deleting an absent file does nothing.
            if (value is null) File.Delete(path);
            else Atomic(path, Protect(Encoding.UTF8.GetBytes(value), true));
        }
    }

    /// <summary>Stores the snapshot only while the stored session still matches.</summary>
    public bool TryStoreCatalogueSnapshot(string session, string snapshot)
    {
        lock (gate)
        {
            // The session check and the snapshot write share one lock hold, so the session cannot
            // change between them.
            if (Secret("session") != session) return false;
            Secret("snapshot", snapshot);
            return true;
        }
    }

    /// <summary>
    /// A missing secret yields an empty map, but a stored JSON null throws ORDER_STATE.
    /// </summary>
    private Dictionary<string, string> ReadTemporaryOrders() =>
        Secret("temporary-orders") is { } serialized
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(serialized) ?? throw new InvalidDataException("ORDER_STATE")
            : new();

    public string BeginTemporaryOrder(string intent)
    {
        lock (gate)
        {
            var orders = ReadTemporaryOrders();
            // Repeated calls with one intent return the same key until FinishTemporaryOrder clears
            // it.
            if (orders.TryGetValue(intent, out var pending)) return pending;
            pending = Guid.NewGuid().ToString();
            orders.Add(intent, pending);
            Secret("temporary-orders", JsonSerializer.Serialize(orders));
            return pending;
        }
    }
    public void FinishTemporaryOrder(string intent, string key)
    {
        // An empty key or a key that does not match the pending one leaves the order in place.
        if (key.Length == 0) return;
        lock (gate)
        {
            var orders = ReadTemporaryOrders();
            if (!orders.TryGetValue(intent, out var pending) || pending != key) return;
            orders.Remove(intent);
            // Removing the last order deletes the secret file instead of storing an empty map.
            Secret("temporary-orders", orders.Count == 0 ? null : JsonSerializer.Serialize(orders));
        }
    }
    private string SecretPath(string name)
    {
        // Only these names are allowed, so a name can never reach the path as a directory
        // component; "session" maps to session.dpapi.
        if (name is not ("session" or "snapshot" or "floors" or "diagnostic-receipts" or "system-proxy-lease" or
            "temporary-orders" or "temporary-catalog"))
            throw new ArgumentException("VAULT_NAME");
        return Path.Combine(directory, name + ".dpapi");
    }

    /// <summary>Zeroes the unmanaged plaintext immediately because its lifetime does not track managed byte-array lifetime.</summary>
    private static byte[] Protect(byte[] bytes, bool encrypt)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            // Failure raises the Win32 error code from the native call.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally
        {
            for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
        }
    }

    /// <summary>
    /// Matches the native DATA_BLOB layout: a 32-bit length followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy,
        nint reserved, nint prompt, uint flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, uint flags, out Blob output);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
}
