/*
 * Unit checks on the launcher's helpers: the Russian plural for a mod count, which paths count as
 * save data, which pack mods are listed or can be switched off, how a server status becomes a
 * status row, and that install and registry registration work. Most tests call static members
 * directly, with no window and no site. The last test writes into the launcher folder and under
 * the current user's registry.
 */
using Microsoft.Win32;
using PriveRex.Ui;

namespace PriveRex.Tests;

public class Basics
{
    [Fact]
    public void ModsCountTakesTheRussianPluralForms()
    {
        // The counts cover the Russian rules: 1 and 21 take the singular, 2 and 22 the few-form,
        // and 0, 5, 11, 12 and 112 the many-form, because 11 to 14 do not follow the last-digit
        // rule.
        string[] words = { "0 модов", "1 мод", "2 мода", "5 модов", "11 модов", "12 модов", "21 мод", "22 мода", "112 модов" };
        Assert.Equal(words, new[] { 0, 1, 2, 5, 11, 12, 21, 22, 112 }.Select(Localizer.ModsCount));
    }

    [Fact]
    public void SaveDataIsNeverPartOfTheUpdate()
    {
        // Both slash styles are checked. A world folder, or a suffix after .fch, still counts as
        // save data, while a dll whose name merely contains "worlds" does not.
        Assert.True(Safety.IsSavePath(@"game\Worlds_Local\x.db"));
        Assert.True(Safety.IsSavePath("game/a/hero.fch.old"));
        Assert.False(Safety.IsSavePath("game/BepInEx/plugins/worlds.dll"));
        Assert.True(Safety.Blocked("characters/hero.fch"));
        Assert.False(Safety.Blocked("game/BepInEx/core/BepInEx.dll"));
    }

    [Fact]
    public void ModsListedAndSwitchableFollowThePack()
    {
        // Mod "gone" has no file in the pack, so it must drop out of ModsInPack. Hidden mods stay
        // in the pack but are not listed, and Required mods cannot be disabled.
        var manifest = new Manifest("", "", new() { new("a", "", 0), new("b", "", 0), new("c", "", 0) }, Mods: new()
        {
            new ModInfo("a", "A", Required: true, Hidden: true), new ModInfo("b", "B", Hidden: true),
            new ModInfo("c", "C", Required: true), new ModInfo("gone", "Gone"),
        });
        Assert.Equal(new[] { "a", "b", "c" }, manifest.ModsInPack.Select(m => m.Path));
        Assert.Equal(new[] { "b", "c" }, manifest.ModsInPack.Where(m => m.IsListed).Select(m => m.Path));
        // "x" is no mod at all, and CanDisable answers false for it as well.
        Assert.Equal(new[] { false, true, false, false }, new[] { "a", "b", "c", "x" }.Select(manifest.CanDisable));
    }

    [Fact]
    public void StatusAnswersMapToTheRow()
    {
        Assert.Equal(new StatusRow(DotKind.Online, Localizer.Translate("serverOnline"), Localizer.Translate("currentOnline"), "4"),
                     MainForm.RowFor(new ServerStatus(true, 4)));
        Assert.Equal(DotKind.Offline, MainForm.RowFor(new ServerStatus(false, 0)).Dot);
        // A null status, meaning no answer, maps to Unreachable rather than Offline.
        Assert.Equal(DotKind.Unreachable, MainForm.RowFor(null).Dot);
    }

    [Fact]
    public void InstallCopiesTheLauncherAndFinishRegistersIt()
    {
        Installer.Install();
        Assert.True(File.Exists(Path.Combine(Program.AppDir, Path.GetFileName(SelfUpdate.ExePath))));

        Installer.Register();
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriveRex"))
            Assert.EndsWith("\" --uninstall", (string)key!.GetValue("UninstallString"));
        Installer.RemoveRegistration();
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriveRex"));
    }
}
