/*
 * End-to-end tests of the main window: the install offer, checking and applying an update, offline
 * retry, a refused launcher self-update, playing through a Steam stub, feedback, mod toggles with
 * warnings, remove-all, and news layout and loading. Each test opens the form with Ui.Window and
 * starts its work through a form method. It then waits with Ui.Until until the button text, the
 * caption or a field changes. Texts are compared through Localizer keys, not literal wording.
 */
using System.Diagnostics;
using Microsoft.Win32;
using PriveRex.Ui;

namespace PriveRex.Tests;

public class WindowTests
{
    static string L(string key) => Localizer.Translate(key);
    const string SteamKey = @"HKEY_CURRENT_USER\Software\Valve\Steam";

    [Fact]
    public void StartOffersTheInstallOutsideTheAppFolder()
    {
        using var form = Ui.Window();
        // With no saved settings, the first button the window shows is the install offer.
        Ui.Until(() => form.Button.IsHandleCreated && form.Button.Visible);
        Assert.Equal(L("installLauncherAndMods"), form.Button.Text);
    }

    [Fact]
    public void CheckShowsTheUpdateAndApplyLeadsToPlay()
    {
        using var site = new TestSite();
        var game = Ui.GameDir();
        // 3 * 1048576 / 2 is 1572864 bytes, or 1.5 MiB, which the caption shows as "1.5".
        var file = Ui.Serve(site, "game/BepInEx/a.dll", new string('x', 3 * 1048576 / 2));
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new() { file }));
        using var form = Ui.Window(new Settings(game));

        form.Check();
        Ui.Until(() => form.Plan != null);
        Assert.Equal(Localizer.TranslateFormat("updateNeededMods", "1.5"), form.CaptionText);
        form.ButtonAction!();
        Ui.Until(() => form.Button.Text == L("play"));
        // One more message pump lets the last progress update finish before Progress is checked.
        Application.DoEvents();
        Assert.Null(form.Button.Progress);
        Assert.True(File.Exists(Path.Combine(game, "BepInEx/a.dll")));
    }

    [Fact]
    public void NoSiteGivesOfflineAndRetryRecovers()
    {
        // The site has no manifest yet, so the check gets a 404 and the window reports offline.
        using var site = new TestSite();
        using var form = Ui.Window(new Settings(Ui.GameDir()));
        form.Check();
        Ui.Until(() => form.Button.Text == L("retry"));
        Assert.Equal(L("offline"), form.CaptionText);

        // Once the manifest is served, Retry must reach Play with an empty pack.
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new()));
        form.ButtonAction!();
        Ui.Until(() => form.Button.Text == L("play"));
    }

    [Fact]
    public void SelfUpdateWithABadHashLeavesTheExeAlone()
    {
        using var site = new TestSite();
        // The served exe is 3 bytes whose hash cannot be "00", so the self-update must fail.
        site.Files["launcher/PriveRex.exe"] = new byte[] { 1, 2, 3 };
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new(), new LauncherInfo("00", 3)));
        var before = Updater.Sha256(File.ReadAllBytes(SelfUpdate.ExePath));
        using var form = Ui.Window(new Settings(Ui.GameDir()));

        form.Check();
        Ui.Until(() => form.Button.Text == L("update"));
        // Only the caption text before "(" is compared.
        Assert.StartsWith(L("updateNeededLauncher").Split('(')[0], form.CaptionText);
        form.ButtonAction!();
        Ui.Until(() => form.Button.Text == L("retry"));
        // Only the text before the first placeholder is compared.
        Assert.StartsWith(L("selfUpdateFailed").Split('{')[0], form.CaptionText);
        Assert.Equal(before, Updater.Sha256(File.ReadAllBytes(SelfUpdate.ExePath)));
        // No downloaded copy may be left at NewPath after the failure.
        Assert.False(File.Exists(SelfUpdate.NewPath));
    }

    [Fact]
    public void PlayStartsTheGameThroughSteamAndAsksForFeedbackAfter()
    {
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The Steam stub's setup script runs with root as its argument, and the working folder
        // moves to root before the window opens.
        Process.Start("bash", $"\"{Ui.Repo}/stubs/steam/setup.sh\" \"{root}\"")!.WaitForExit();
        Directory.SetCurrentDirectory(root);
        using var site = new TestSite();
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new()));
        using var form = Ui.Window(new Settings(""));

        form.Check();
        Ui.Until(() => form.Button.Text == L("play"));
        form.ButtonAction!();
        Ui.Until(() => form.CaptionText == L("gameRunning"));
        var args = File.ReadAllLines(Path.Combine(form.Settings.GameDir, "launch-args.txt"));
        // The game must be started with +connect and the server address from the manifest.
        Assert.Equal(new[] { "+connect", "srv:1" }, args);
        // Pressing the button while the game runs brings back Play. The test then expects one
        // recorded minute of play and a pending first-feedback request.
        form.ButtonAction!();
        Ui.Until(() => form.Button.Text == L("play"));
        Assert.Equal(1, form.Settings.PlayMinutes);
        Assert.True(form.Settings.FeedbackPending);
        Assert.Equal(L("fbTitleFirst"), form._fbTitle.Text);

        // With SteamPath pointing nowhere, Play fails at once with noSteam, so no wait is needed.
        // The value is set back afterwards.
        Registry.SetValue(SteamKey, "SteamPath", "nowhere");
        form.ButtonAction!();
        Assert.Equal(L("noSteam"), form.CaptionText);
        Registry.SetValue(SteamKey, "SteamPath", "Steam");
    }

    [Fact]
    public void FeedbackNeedsTextAndReportsTheAnswer()
    {
        using var site = new TestSite();
        using var form = Ui.Window(new Settings("", FeedbackPending: true));
        form.ShowFeedback("first");
        // Sending with an empty box shows fbEmpty and posts nothing.
        form.SendFeedback();
        Assert.Equal(L("fbEmpty"), form._fbMessage.Text);
        Assert.Empty(site.Posts);

        form._fbBox.Text = "good";
        form.SendFeedback();
        Ui.Until(() => form._fbTitle.Text == L("fbThanks"));
        // The posted body carries the kind passed to ShowFeedback.
        Assert.Contains("\"kind\":\"first\"", site.Posts.Single());
        Assert.False(form.Settings.FeedbackPending);

        // A 500 reply must show fbFailed.
        site.PostStatus = 500;
        form.ShowFeedback("uninstall");
        form._fbBox.Text = "bye";
        form.SendFeedback();
        Ui.Until(() => form._fbMessage.Text == L("fbFailed"));
    }

    [Fact]
    public void ModChoiceChangesThePlanAndAWarningCanBeDeclined()
    {
        using var site = new TestSite();
        var mod = Ui.Serve(site, "game/map.dll", "map");
        var info = new ModInfo(mod.Path, "Map", Warning: "Careful");
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new() { mod }, Mods: new() { info }));
        using var form = Ui.Window(new Settings(Ui.GameDir()));
        form.Check();
        Ui.Until(() => form.Plan != null);

        // Switching the mod off drops it from the plan at once.
        form.ToggleMod(info, false);
        Assert.Empty(form.Plan!.Needed);
        form.ToggleMod(info, true);
        // Switching on a mod that has a Warning waits for an answer. Declining leaves the mod off,
        // and accepting puts its file back into Needed.
        form._onNo();
        Assert.Empty(form.Plan!.Needed);
        form.ToggleMod(info, true);
        form._onYes();
        Assert.Equal(new[] { mod }, form.Plan!.Needed);
    }

    [Fact]
    public void RemoveAllAsksTwiceThenRestoresTheGameAndUnregisters()
    {
        using var site = new TestSite();
        var game = Ui.GameDir();
        File.WriteAllText(Path.Combine(game, "a.dll"), "original");
        site.Json("launcher/manifest.json", new Manifest(site.Url + "pack", "srv:1", new() { Ui.Serve(site, "game/a.dll", "patched") }));
        Installer.Register();
        // The form is not wrapped in using, because the second RemoveAll disposes it.
        var form = Ui.Window(new Settings(game));
        form.Check();
        Ui.Until(() => form.Plan != null);
        form.ButtonAction!();
        Ui.Until(() => form.Button.Text == L("play"));

        form.ShowSettings();
        // The first call only arms the button as dangerous and changes nothing. The second call
        // restores the original file, closes the window and deletes the uninstall key.
        form.RemoveAll();
        Assert.True(form._remove.Danger);
        Assert.Equal("patched", File.ReadAllText(Path.Combine(game, "a.dll")));
        form.RemoveAll();
        Assert.True(form.IsDisposed);
        Assert.Equal("original", File.ReadAllText(Path.Combine(game, "a.dll")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriveRex"));
    }

    [Fact]
    public void NewsWrapsAlignsAndMarksLinks()
    {
        NewsRun Run(string text) => new(text, false, false, false);
        var post = new NewsPost(1, "Summary", new()
        {
            new("paragraph", "left", new() { Run("one two three four five six seven eight nine ten see https://site.example/x") }, null, 0, null),
            new("paragraph", "center", new() { Run("mid") }, null, 0, null),
            new("list", "left", null, new() { new() { Run("item") } }, 0, null),
        });
        // A 160-wide layout forces the long paragraph to wrap over several rows.
        using var layout = News.Layout(post, 160, 1);

        // Counting distinct Y values counts the rows.
        var words = layout.Items.Select(i => i.Y).Distinct().Count();
        Assert.True(words >= 6, "summary, date, wrapped lines, centred line and list item each on a row");
        var link = Assert.Single(layout.Links);
        Assert.Equal("https://site.example/x", link.Url);
        // The link begins a row, at X 0.
        Assert.Equal(0, link.X);
        // The centred "mid" is the item below the link with X between 20 and 100, and it must sit
        // near the middle (50 to 80) of the 160 width.
        Assert.InRange(layout.Items.Single(i => i.Y > link.Y && i.X > 20 && i.X < 100).X, 50, 80);
        Assert.True(layout.Height > layout.Items.Max(i => i.Y));
    }

    [Fact]
    public void NewsUnreadUntilGotItAndFailureShown()
    {
        using var site = new TestSite();
        site.Json("api/news", new[] { new { ts = 100, summary = "Hello", blocks = Array.Empty<object>() } });
        using var form = Ui.Window(new Settings(""));
        form.LoadNews();
        Ui.Until(() => form.Posts != null);
        Assert.True(form.Unread);
        // GotIt clears the unread mark and stores the post's ts, here 100, as SeenNewsTs.
        form.GotIt();
        Assert.False(form.Unread);
        Assert.Equal(100, form.Settings.SeenNewsTs);

        // Once the file is removed, the next load gets a 404 and must show newsFailed.
        site.Files.Remove("api/news");
        form.LoadNews();
        Ui.Until(() => form._newsState.Text == L("newsFailed"));
    }
}
