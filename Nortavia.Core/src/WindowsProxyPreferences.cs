/*
 * Reads and writes the current user's WinINet proxy settings (flags, server, bypass list and
 * auto-config URL) as one per-connection option list, using InternetQueryOptionW and
 * InternetSetOptionW. Read asks for all four in one query and falls back to other request forms
 * when WinINet rejects the list. Write sets only the options that differ from the live ones, then
 * sends change notifications and checks the result by reading it back if the usual notifications
 * are refused. Exchange marshals the list in both directions and frees every native string it or
 * WinINet allocated.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Nortavia.Core;
/// <summary>Exchanges the current-process per-connection WinINET proxy settings.</summary>
public static class WindowsProxyPreferences
{
    /// <summary>
    /// Option kinds for each list entry; UiFlags can only be queried, because Exchange has no case
    /// for setting it.
    /// </summary>
    private const int Flags = 1;
    private const int Server = 2;
    private const int Bypass = 3;
    private const int Pac = 4;
    private const int UiFlags = 10;

    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    private static extern bool Query(
        nint handle,
        int option,
        ref Options list,
        ref int length);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool Set(
        nint handle,
        int option,
        ref Options list,
        int length);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool Notify(
        nint handle,
        int option,
        nint buffer,
        int length);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    /// <summary>
    /// Tries one query using UiFlags, then one using Flags if WinINet answers error 87 or 12009,
    /// then one query per option if the Flags list also fails with 87. Each single-option Exchange
    /// leaves its other fields zero or empty, so only the requested field is taken from each.
    /// </summary>
    public static ProxySettings Read()
    {
        try
        {
            return Exchange(null, [UiFlags, Server, Bypass, Pac]);
        }
        catch (Win32Exception error) when (error.NativeErrorCode is 87 or 12009)
        {
            try
            {
                return Exchange(null, [Flags, Server, Bypass, Pac]);
            }
            catch (Win32Exception granular) when (granular.NativeErrorCode == 87)
            {
                return new(
                    Exchange(null, [Flags]).Flags,
                    Exchange(null, [Server]).Server,
                    Exchange(null, [Bypass]).Bypass,
                    Exchange(null, [Pac]).AutoUrl);
            }
        }
    }

    public static void Write(ProxySettings settings)
    {
        Write(Read(), settings);
    }

    internal static void Write(ProxySettings current, ProxySettings desired)
    {
        // Each batch goes through Exchange. Each notification is a set call with no buffer, and
        // its failure throws PROXY_REFRESH for option 37 and PROXY_NOTIFY for any other option;
        // Enable matches on those names.
        Apply(
            current,
            desired,
            kinds => _ = Exchange(desired, kinds),
            option =>
            {
                if (!Notify(nint.Zero, option, nint.Zero, 0))
                {
                    throw new Win32Exception(
                        Marshal.GetLastWin32Error(),
                        option == 37 ? "PROXY_REFRESH" : "PROXY_NOTIFY");
                }
            },
            Read);
    }

    /// <summary>
    /// Nothing is set or notified when all four fields already match.
    /// </summary>
    internal static void Apply(
        ProxySettings current,
        ProxySettings desired,
        Action<int[]> set,
        Action<int> notify,
        Func<ProxySettings> read)
    {
        // The list order is Server, Bypass, Pac, Flags, so in the one-by-one fallback the flags
        // change last. Example: changing only the port from 8080 to 8081 yields a list holding
        // just Server.
        var changed = new List<int>();
        if (current.Server != desired.Server)
        {
            changed.Add(Server);
        }

        if (current.Bypass != desired.Bypass)
        {
            changed.Add(Bypass);
        }

        if (current.AutoUrl != desired.AutoUrl)
        {
            changed.Add(Pac);
        }

        if (current.Flags != desired.Flags)
        {
            changed.Add(Flags);
        }

        if (changed.Count == 0)
        {
            return;
        }

        try
        {
            set(changed.ToArray());
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 87 && changed.Count > 1)
        {
            // Error 87 on the combined list means each option is set alone, in the same order; a
            // failure here propagates, and a one-item list is never retried this way.
            foreach (var kind in changed)
            {
                set([kind]);
            }
        }
        try
        {
            // An error 87 from either notification moves to option 95 plus a read-back check; any
            // other error propagates.
            notify(39);
            notify(37);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 87)
        {
            notify(95);
            var readBack = read();
            // Only the lowest four flag bits are compared; any mismatch throws PROXY_READBACK with
            // code 87.
            if ((readBack.Flags & 15) != (desired.Flags & 15) ||
                readBack.Server != desired.Server ||
                readBack.AutoUrl != desired.AutoUrl ||
                readBack.Bypass != desired.Bypass)
            {
                throw new Win32Exception(87, "PROXY_READBACK");
            }
        }
    }

    /// <summary>
    /// A null value means query the listed kinds and return what WinINet reports; a non-null value
    /// means set those kinds from it and return that same object.
    /// </summary>
    private static ProxySettings Exchange(
        ProxySettings? value,
        int[] kinds)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        var optionSize = Marshal.SizeOf<Option>();
        var values = Marshal.AllocHGlobal(optionSize * kinds.Length);
        // Becomes true only after a query call, because only then can the entries hold strings
        // that WinINet allocated and GlobalFree must release.
        var allocationsOwned = false;
        var strings = new List<nint>();
        try
        {
            for (var index = 0; index < kinds.Length; index++)
            {
                // Query entries are sent with Value zero, so any entry WinINet leaves unfilled
                // still holds a zero pointer, which the cleanup skips.
                var option = new Option { Kind = kinds[index] };
                if (value is not null)
                {
                    if (option.Kind == Flags)
                    {
                        option.Value.Number = value.Flags;
                    }
                    else
                    {
                        // Only Server, Bypass and Pac can be written as text. Any other kind
                        // throws before the native call, and the strings copied so far are freed
                        // in the finally block.
                        var text = option.Kind switch
                        {
                            Server => value.Server,
                            Bypass => value.Bypass,
                            Pac => value.AutoUrl,
                            _ => throw new ArgumentOutOfRangeException(nameof(kinds))
                        };
                        option.Value.Text = Marshal.StringToHGlobalUni(text);
                        strings.Add(option.Value.Text);
                    }
                }

                Marshal.StructureToPtr(
                    option,
                    values + (index * optionSize),
                    false);
            }

            var list = new Options
            {
                Size = Marshal.SizeOf<Options>(),
                Count = kinds.Length,
                Values = values
            };
            var length = list.Size;
            var succeeded = value is null
                ? Query(nint.Zero, 75, ref list, ref length)
                : Set(nint.Zero, 75, ref list, length);
            // Read at once, before further marshalling calls can overwrite the last error.
            var nativeError = Marshal.GetLastWin32Error();
            allocationsOwned = value is null;
            if (!succeeded)
            {
                throw new Win32Exception(
                    nativeError,
                    value is null ? "PROXY_QUERY" : "PROXY_SET");
            }

            if (value is not null)
            {
                return value;
            }

            var flags = 0;
            var server = string.Empty;
            var bypass = string.Empty;
            var pac = string.Empty;
            for (var index = 0; index < kinds.Length; index++)
            {
                var output = Marshal.PtrToStructure<Option>(
                    values + (index * optionSize));
                // Both flag kinds land in the same field, so the result has the same shape
                // whichever one Read requested.
                if (output.Kind is Flags or UiFlags)
                {
                    flags = output.Value.Number;
                    continue;
                }
                var text = Marshal.PtrToStringUni(output.Value.Text) ?? "";
                if (output.Kind == Server)
                {
                    server = text;
                }
                else if (output.Kind == Bypass)
                {
                    bypass = text;
                }
                else if (output.Kind == Pac)
                {
                    pac = text;
                }
            }

            return new(flags, server, bypass, pac);
        }
        finally
        {
            if (allocationsOwned)
            {
                for (var index = 0; index < kinds.Length; index++)
                {
                    var optionKind = kinds[index];
                    // Flag entries hold a number in the same bytes as a pointer, so they are
                    // skipped rather than freed.
                    if (optionKind is not Flags and not UiFlags)
                    {
                        var output = Marshal.PtrToStructure<Option>(
                            values + (index * optionSize));
                        if (output.Value.Text != nint.Zero)
                        {
                            _ = GlobalFree(output.Value.Text);
                        }
                    }
                }
            }
            foreach (var text in strings)
            {
                Marshal.FreeHGlobal(text);
            }

            Marshal.FreeHGlobal(values);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Option
    {
        public int Kind;
        public Value Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Options
    {
        public int Size;
        public nint Connection;
        public int Count;
        public int Error;
        public nint Values;
    }

    /// <summary>
    /// The number and the pointer overlap at offset 0, and the fixed size of 8 gives every entry
    /// the same layout whichever one it holds.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    private struct Value
    {
        [FieldOffset(0)]
        public int Number;

        [FieldOffset(0)]
        public nint Text;
    }
}
