/*
 * Keeps a per-user Run registry value holding the quoted executable path so Windows starts the
 * client at login; Apply writes or deletes it only when the stored value differs.
 */
using System.IO;
using Microsoft.Win32;

namespace Nortavia.Windows;

internal static class WindowsStartup {
    internal const string ValueName = "NortaViaNative";
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    internal static string Command {
        get {
            string path = Environment.ProcessPath ?? throw new IOException("STARTUP_EXECUTABLE_MISSING");
            // Accepts only a fully qualified path to nortavia.exe containing no quote character, so
            // the surrounding quotes always enclose the whole path.
            if (!Path.IsPathFullyQualified(path)
                || !Path.GetFileName(path).Equals("nortavia.exe", StringComparison.OrdinalIgnoreCase)
                || path.Contains('"', StringComparison.Ordinal)) {
                throw new IOException("STARTUP_EXECUTABLE_INVALID");
            }
            return $"\"{path}\"";
        }
    }

    internal static string? Read() {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) as string;
    }

    internal static void Write(string? command) {
        if (command is null) {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is not null) key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        using var writable = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        writable.SetValue(ValueName, command, RegistryValueKind.String);
    }

    internal static void Apply(bool enabled) {
        // Enabling with an unusable executable throws from Command before the registry is touched.
        string? command = enabled ? Command : null;
        if (Read() != command) Write(command);
    }
}
