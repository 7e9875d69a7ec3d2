using System.Linq;
using System.Reflection;

namespace PriveRex;

// Central place for every URL the launcher hits. Defaults point at production.
// Env vars let you aim a locally-run site at the launcher without recompiling:
//   LANDETO_SITE       e.g. http://localhost:3000
//   LANDETO_MANIFEST   e.g. http://localhost:3000/launcher/manifest.json
//   LANDETO_STATUS     e.g. http://localhost:3000/api/status
// A Debug build points everything at the base given in the assembly's
// "DebugBase" metadata. Release builds always use production. Env vars
// still win when set.
internal static class Endpoints
{
    // Set only for Debug builds; null means Release (production).
    private static readonly string? DebugBase =
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "DebugBase")?.Value is { Length: > 0 } host
            ? host.TrimEnd('/') : null;

    // Env override, ignored when it points at production during a debug
    // build, so a machine-wide env override doesn't silently win over it.
    private static string? Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (IsDebug && value is not null && value.Contains("landeto.example", StringComparison.OrdinalIgnoreCase))
            return null;
        return value;
    }

    public static bool IsDebug => DebugBase is not null;
    public static string Site => DebugBase ?? "https://landeto.example";

    public static string SiteBase =>
        (Env("LANDETO_SITE") ?? Site).TrimEnd('/');
    public static string Manifest => Env("LANDETO_MANIFEST") ?? $"{Site}/launcher/manifest.json";
    public static string Status => Env("LANDETO_STATUS") ?? $"{Site}/api/status";
}
