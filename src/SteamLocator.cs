/*
 * Finds the Steam install from the current user's registry entry, then searches its library
 * folders for a Valheim directory, which is recognised by the presence of valheim.exe.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace PriveRex;

static class SteamLocator
{
    public const string ValheimAppId = "892970";

    public static string? SteamDir()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        // The registry value may use forward slashes, so they are turned into backslashes. A path
        // is accepted only if it has a steamapps folder.
        var path = (key?.GetValue("SteamPath") as string)?.Replace('/', '\\');
        return path != null && Directory.Exists(Path.Combine(path, "steamapps")) ? path : null;
    }

    public static string? SteamExe()
    {
        var dir = SteamDir();
        if (dir == null) return null;
        var exe = Path.Combine(dir, "steam.exe");
        return File.Exists(exe) ? exe : null;
    }

    public static bool IsValheimDir(string dir) =>
        File.Exists(Path.Combine(dir, "valheim.exe"));

    public static string? FindValheim()
    {
        var steam = SteamDir();
        if (steam == null) return null;

        var libraries = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        // Each quoted path value in libraryfolders.vdf is added with doubled backslashes
        // collapsed. The main Steam folder stays first, so it is checked first.
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"(.+?)\""))
                libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));

        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var dir = Path.Combine(lib, "steamapps", "common", "Valheim");
            if (IsValheimDir(dir)) return dir;
        }
        return null;
    }
}
