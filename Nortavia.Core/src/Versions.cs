/*
 * Decides whether an offered release is newer than the installed build by comparing three numeric
 * parts, then build codes. Also loads an Ed25519 verifier from a native library, at most once,
 * only on Windows x64, and only if its ABI export returns the expected value; TryVerify gives null
 * when no verifier is loaded.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Nortavia.Core;

/// <summary>Semantic version comparison against the installed build.</summary>
public static class Versions
{
    public const string Name = "1.1.40"; public const long Code = 44;
    public static bool Newer(string offered, long code, string installed = Name, long installedCode = Code)
    {
        // Only the installed version loses a '-' or '+' suffix. The offered string is split into
        // at most four pieces, and only the first three are compared.
        var a = offered.Split('.', 4); var b = installed.Split(['-', '+'])[0].Split('.');
        // With offered "1.2.0" and installed "1.1.40-beta", parts 1 = 1, then 2 > 1, so the result
        // is true. A non-numeric or missing part throws.
        for (int i = 0; i < 3; i++) { var c = long.Parse(a[i]).CompareTo(long.Parse(b[i])); if (c != 0) return c > 0; }
        // Equal version triples fall back to comparing build codes.
        return code > installedCode;
    }
}

/// <summary>Optional native Ed25519 verifier.</summary>
internal static class NativeEd25519
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Verify([In] byte[] key,
        uint keyLength, [In] byte[] message, ulong messageLength, [In] byte[] signature, uint signatureLength);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Abi();
    private sealed record Provider(nint Handle, Verify Check);
    /// <summary>
    /// A null from Load is cached too, so a failed load is never retried.
    /// </summary>
    private static readonly Lazy<Provider?> Instance = new(Load);
    internal static bool Available => Instance.Value is not null;
    private static Provider? Load()
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64) return null;
        var path = Path.Combine(AppContext.BaseDirectory, "native", "lged25519.dll");
        nint handle;
        try
        {
            if (!NativeLibrary.TryLoad(path, Assembly.GetExecutingAssembly(),
                    DllImportSearchPath.UseDllDirectoryForDependencies |
                    DllImportSearchPath.System32, out handle)) return null;
        }
        catch (BadImageFormatException) { return null; }
        try
        {
            var abi = Marshal.GetDelegateForFunctionPointer<Abi>(NativeLibrary.GetExport(handle, "lg_ed25519_abi")).Invoke();
            // A library reporting any other ABI value is freed and treated as absent.
            if (abi != 1022) { NativeLibrary.Free(handle); return null; }
            return new(handle, Marshal.GetDelegateForFunctionPointer<Verify>(NativeLibrary.GetExport(handle, "lg_ed25519_verify")));
        }
        catch (EntryPointNotFoundException) { NativeLibrary.Free(handle); return null; }
    }
    internal static bool? TryVerify(byte[] key, byte[] message, byte[] signature)
    {
        var provider = Instance.Value; if (provider is null) return null;
        // Only a native return of 1 counts as verified; every other value gives false.
        return provider.Check(key, (uint)key.Length, message, (ulong)message.Length, signature, (uint)signature.Length) == 1;
    }
}
