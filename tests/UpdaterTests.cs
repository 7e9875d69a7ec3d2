/*
 * Tests the Updater against a TestSite. They check which manifest files a plan keeps, that a
 * download whose bytes do not match the manifest hash is refused, and how disabling mods and
 * RemoveAll undo what Apply wrote. Each test works in its own game folder and profile folder under
 * the temp path, so state left by Apply or SetDisabled does not leak between tests.
 */
namespace PriveRex.Tests;

public class UpdaterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these folders are fresh every time.
    /// </summary>
    readonly string _game = Ui.GameDir(), _profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string Game(string name) => Path.Combine(_game, name);

    [Fact]
    public void PlanLeavesOutWhatIsInPlaceKeptDisabledOrSaveData()
    {
        using var site = new TestSite();
        var same = Ui.Serve(site, "game/same.dll", "same");
        var changed = Ui.Serve(site, "game/changed.dll", "new");
        var config = Ui.Serve(site, "game/mod.cfg", "defaults", keepExisting: true);
        var missing = Ui.Serve(site, "profile.txt", "text");
        var optional = Ui.Serve(site, "game/optional.dll", "optional");
        var save = Ui.Serve(site, "game/worlds/world.fwl", "world");
        File.WriteAllText(Game("same.dll"), "same");
        File.WriteAllText(Game("changed.dll"), "old");
        File.WriteAllText(Game("mod.cfg"), "player's own");
        // Tracing the plan: same.dll already matches on disk, mod.cfg exists and is keepExisting,
        // optional is disabled, and world.fwl sits under a worlds folder, so it is save data. That
        // leaves only changed.dll and the missing profile.txt.
        var manifest = new Manifest(site.Url + "pack", "srv", new() { same, changed, config, missing, optional, save },
                                    Mods: new() { new ModInfo(optional.Path, "Optional") });
        var updater = new Updater(_game, _profile);
        updater.SetDisabled(optional.Path, true);

        var plan = updater.Plan(manifest);

        Assert.Equal(new[] { "game/changed.dll", "profile.txt" }, plan.Needed.Select(f => f.Path));
        Assert.Equal(new[] { optional.Path }, plan.Disabled);
        // The download size is the sum of the byte lengths: "new" is 3 bytes and "text" is 4.
        Assert.Equal(3 + 4, plan.DownloadBytes);
    }

    [Fact]
    public async Task BadDownloadLeavesTheOldFile()
    {
        using var site = new TestSite();
        var file = Ui.Serve(site, "game/a.dll", "good");
        // The manifest keeps the hash of "good" while the site serves "evil", so the downloaded
        // bytes fail the check.
        site.Files["pack/game/a.dll"] = System.Text.Encoding.UTF8.GetBytes("evil");
        File.WriteAllText(Game("a.dll"), "old");
        var updater = new Updater(_game, _profile);

        var plan = updater.Plan(new Manifest(site.Url + "pack", "srv", new() { file }));

        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Apply(plan, null));
        // After the failed Apply, the existing file must still hold its old text.
        Assert.Equal("old", File.ReadAllText(Game("a.dll")));
    }

    [Fact]
    public async Task RemovalPutsOriginalsBackButKeepsMutableFiles()
    {
        using var site = new TestSite();
        var replaced = Ui.Serve(site, "game/a.dll", "patched");
        var added = Ui.Serve(site, "game/extra/b.dll", "added");
        var mutable = Ui.Serve(site, "game/plugins/c.dll", "mutable", mutable: true);
        var mods = new List<ModInfo> { new(added.Path, "B"), new(mutable.Path, "C") };
        var manifest = new Manifest(site.Url + "pack", "srv", new() { replaced, added, mutable }, Mods: mods);
        File.WriteAllText(Game("a.dll"), "original");
        var updater = new Updater(_game, _profile);
        await updater.Apply(updater.Plan(manifest), null);
        Assert.Equal("patched", File.ReadAllText(Game("a.dll")));

        updater.SetDisabled(added.Path, true);
        updater.SetDisabled(mutable.Path, true);
        var plan = updater.Plan(manifest);
        // Installed mods that are now disabled show up in ToDelete, in manifest order.
        Assert.Equal(new[] { added.Path, mutable.Path }, plan.ToDelete);
        await updater.Apply(plan, null);
        // Deleting b.dll, the only file in extra, also removes the now-empty folder.
        Assert.False(Directory.Exists(Game("extra")));
        // c.dll is marked mutable, so it stays on disk even though the plan listed it for
        // deletion.
        Assert.True(File.Exists(Game("plugins/c.dll")));

        // A new Updater over the same folders can still restore the original a.dll, so the first
        // instance is not needed to put the file back.
        new Updater(_game, _profile).RemoveAll();
        Assert.Equal("original", File.ReadAllText(Game("a.dll")));
    }
}
