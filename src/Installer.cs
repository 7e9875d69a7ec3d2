using System.Diagnostics;
using Microsoft.Win32;

namespace PriveRex;

/// <summary>Kopierar launchern till appmappen och registrerar den under Installerade program.</summary>
static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriveRex";

    static string InstalledExe => Path.Combine(Program.AppDir, Path.GetFileName(SelfUpdate.ExePath));

    public static bool IsInstalled => string.Equals(Path.GetFullPath(SelfUpdate.ExePath),
        Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Kopierar exe:n och dess bibliotek och startar kopian som slutför installationen.</summary>
    public static void Install()
    {
        var exe = SelfUpdate.ExePath;
        Directory.CreateDirectory(Program.AppDir);
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)!))
            if (file == exe || file == exe + ".config" || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(Program.AppDir, Path.GetFileName(file)), true);
        Process.Start(new ProcessStartInfo(InstalledExe, "--finish-install") { UseShellExecute = false });
    }

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "PriveRex");
        key.SetValue("DisplayVersion", Net.Version);
        key.SetValue("InstallLocation", Program.AppDir);
        key.SetValue("DisplayIcon", InstalledExe);
        key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
    }

    public static void RemoveRegistration() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
}
