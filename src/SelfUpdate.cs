using System.Diagnostics;

namespace PriveRex;

/// <summary>Använder en körande .exe: Windows låser den ändå, men kan byta namn på den.</summary>
static class SelfUpdate
{
    public const string AfterUpdateArg = "--after-update";
    public static string ExePath => Application.ExecutablePath;
    static string OldPath => ExePath + ".old";
    public static string NewPath => ExePath + ".new";

    /// <summary>Tar bort den gamla exe:n som blev kvar efter en uppdatering.</summary>
    public static void CleanupLeftovers()
    {
        for (var i = 0; i < 20; i++)
        {
            try { if (File.Exists(OldPath)) File.Delete(OldPath); break; }
            catch { Thread.Sleep(250); }
        }
    }

    /// <summary>Byter den körande exe:n mot .new och startar den nya versionen.</summary>
    public static void SwapAndRestart()
    {
        if (File.Exists(OldPath)) File.Delete(OldPath);
        File.Move(ExePath, OldPath);
        try { File.Move(NewPath, ExePath); }
        catch { File.Move(OldPath, ExePath); throw; }

        Process.Start(new ProcessStartInfo(ExePath, AfterUpdateArg) { UseShellExecute = false });
    }
}
