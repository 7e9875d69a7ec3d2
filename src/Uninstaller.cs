namespace PriveRex;

/// <summary>Fullständig avinstallation: allt som patchern och launchern lagt i spelmappen,
/// sedan posten i Installerade program och sist appmappen.</summary>
static class Uninstaller
{
    public static void RemoveEverything(string? gameDir)
    {
        var appDir = Platform.AppDir();

        new Updater(gameDir ?? appDir, Path.Combine(appDir, "profile")).RemoveAll();
        Installer.RemoveRegistration();
        ScheduleRemovalAfterExit(appDir);
    }

    /// <summary>Uninstall.exe kan inte ligga kvar i mappen den raderar. Ett dolt PowerShell-script
    /// väntar tills dess process och launcher har stängts och raderar sedan hela appmappen.</summary>
    static void ScheduleRemovalAfterExit(string appDir)
    {
        var escapedPath = appDir.Replace("'", "''");
        var script =
            $"$pidToWait={Environment.ProcessId}; $folder='{escapedPath}'; " +
            "for ($i=0; $i -lt 60 -and (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue); $i++) { Start-Sleep -Milliseconds 500 }; " +
            "if (-not (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue)) { Remove-Item -LiteralPath $folder -Recurse -Force -ErrorAction SilentlyContinue }";

        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
            ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand", encoded },
        });
    }
}
