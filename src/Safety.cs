using System;
using System.IO;
using System.Linq;

namespace PriveRex;

// Save data is never part of the update: no directory of it and no save-file suffix may
// appear in any manifest path, whatever the build configuration.
internal static class Safety
{
    static readonly string[] SaveDirs =
        { "characters", "characters_local", "worlds", "worlds_local", "irongate", "userdata" };
    static readonly string[] SaveSuffixes = { ".fch", ".fwl", ".fch.old", ".fwl.old", ".fch.bak", ".fwl.bak" };

    public static bool IsSavePath(string path)
    {
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => SaveDirs.Contains(part, StringComparer.OrdinalIgnoreCase))) return true;
        string name = parts.Length != 0 ? parts[^1] : "";
        return SaveSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    // Superset of IsSavePath: in debug mode everything under game/ is blocked as well.
    public static bool Blocked(string manifestPath) =>
        IsSavePath(manifestPath)
        || (Endpoints.IsDebug && manifestPath.StartsWith("game/", StringComparison.Ordinal));

    public static string DebugSaveDir(string appDir)
    {
        var dir = Path.Combine(appDir, "saves");
        Directory.CreateDirectory(dir);
        return dir;
    }
}
