/*
 * Builds short strings for the OS version, the running assembly's version and the CPU
 * architecture, and VerifyService sends two of them with its requests.
 */
using System;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace Garrotix.Auth;

/// <summary>Device attributes sent along with session requests. Best-effort: any
/// failure just leaves the field out.</summary>
public static class SystemInfo {
    public static string OsVersion() {
        var v = Environment.OSVersion.Version;
        return $"Windows {v.Major}.{v.Minor}.{v.Build}";
    }

    public static string AppVersion() {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Unlisted architectures fall back to the lowercased enum name, e.g. Arm gives "arm".
    /// </summary>
    public static string CpuArch() => RuntimeInformation.OSArchitecture switch {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        var a => a.ToString().ToLowerInvariant(),
    };
}
