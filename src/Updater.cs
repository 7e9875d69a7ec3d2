/*
 * Compares a manifest with what is on disk, then downloads, verifies and writes differing files
 * and removes ones no longer wanted. Plan builds a SyncPlan from the manifest and the state saved
 * in the profile. Apply carries it out, backing up any pre-existing file it overwrites and saving
 * state after every file, so a failed download leaves an accurate record. Disabling a mod just
 * drops it from the wanted set, so the next Apply deletes it and restores the original.
 */
namespace PriveRex;

/// <param name="KeepExisting">Skriv inte över existerande fil (modets egna config/data).</param>
/// <param name="Mutable">Lägg kvar filen i profilen vid inaktivering, trots att den har
/// ett hashmatchande original att återställa.</param>
record ManifestFile(string Path, string Sha256, long Size, bool KeepExisting = false, bool Mutable = false);
record LauncherInfo(string Sha256, long Size);
record ModInfo(string Path, string Name, string Description = "",
               bool Required = false, bool Hidden = false, string? Warning = null)
{
    /// <summary>Dolda kärnmoddar lämnas utanför listan; allt annat syns.</summary>
    public bool IsListed => !Required || !Hidden;
}

record Manifest(string BaseUrl, string Server, List<ManifestFile> Files, LauncherInfo? Launcher = null,
                List<ModInfo>? Mods = null)
{
    /// <summary>Mod-sektionens poster som faktiskt finns i packet.</summary>
    public IEnumerable<ModInfo> ModsInPack =>
        (Mods ?? new()).Where(mod => Files.Any(f => f.Path == mod.Path));

    /// <summary>Går att inaktivera: finns i mod-listan och är inte kärnmod.</summary>
    public bool CanDisable(string path) =>
        Mods?.FirstOrDefault(mod => mod.Path == path) is { Required: false };
}

/// <summary>Skillnaden mellan ett manifest och spelmappen.</summary>
record SyncPlan(Manifest Manifest, List<ManifestFile> Needed, Dictionary<string, string> InstalledNow,
                List<string> ToDelete, HashSet<string> Disabled)
{
    public bool UpToDate => Needed.Count == 0 && ToDelete.Count == 0;
    public long DownloadBytes => Needed.Sum(f => f.Size);
}

static class Net
{
    static System.Net.Http.HttpClient Create()
    {
        var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PriveRex/" + Version);
        return client;
    }

    /// <summary>
    /// This field must stay above Http, because static initializers run in textual order and Create
    /// reads Version. ToString(2) keeps only major and minor, e.g. 1.4.
    /// </summary>
    public static readonly string Version = typeof(Net).Assembly.GetName().Version?.ToString(2) ?? "1.0";

    public static readonly System.Net.Http.HttpClient Http = Create();
}

/// <summary>Håller packet i synk: game/-sökvägar hamnar i spelmappen, resten i profilen. Vad den
/// installerat, vilka moddar spelaren stängt av och originalen den skrivit över sparas i profilen.</summary>
class Updater
{
    /// <summary>
    /// Installed maps each manifest path to the SHA-256 that was written, and Disabled holds the
    /// mod paths the player turned off. Both are serialized to state.json.
    /// </summary>
    record State(Dictionary<string, string> Installed, HashSet<string> Disabled);

    readonly string _gameDir, _profileDir;
    readonly State _state;
    string StatePath => Path.Combine(_profileDir, ".sync", "state.json");
    string OriginalPath(string path) => Path.Combine(_profileDir, ".sync", "originals", path);

    public Updater(string gameDir, string profileDir)
    {
        _gameDir = gameDir;
        _profileDir = profileDir;
        _state = File.Exists(StatePath)
            ? System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath))!
            : new State(new(), new());
    }

    /// <summary>
    /// Example: game/BepInEx/a.dll drops the five-character prefix and lands at gameDir plus
    /// BepInEx/a.dll. Any other path is placed relative to the profile.
    /// </summary>
    string Target(string path) => path.StartsWith("game/", StringComparison.Ordinal)
        ? Path.Combine(_gameDir, path.Substring(5)) : Path.Combine(_profileDir, path);

    public static string Sha256(byte[] data)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    static string? FileSha(string file) => File.Exists(file) ? Sha256(File.ReadAllBytes(file)) : null;

    public SyncPlan Plan(Manifest manifest)
    {
        // Disabled entries that the current manifest does not allow, such as unknown or required
        // mods, are ignored for this plan but stay in the saved state.
        var disabled = _state.Disabled.Where(manifest.CanDisable).ToHashSet();
        var wanted = manifest.Files.Where(f => !Safety.Blocked(f.Path) && !disabled.Contains(f.Path)).ToList();
        // A KeepExisting file is skipped whenever it exists, whatever its content. Otherwise a
        // missing target hashes to null and is therefore needed.
        var needed = wanted.Where(f => !(f.KeepExisting && File.Exists(Target(f.Path)))
            && !string.Equals(FileSha(Target(f.Path)), f.Sha256, StringComparison.OrdinalIgnoreCase)).ToList();
        // Anything installed earlier but no longer wanted, including files of mods just disabled,
        // is scheduled for deletion.
        var toDelete = _state.Installed.Keys
            .Where(p => !Safety.Blocked(p) && wanted.All(f => f.Path != p)).ToList();
        return new SyncPlan(manifest, needed, new(_state.Installed), toDelete, disabled);
    }

    /// <summary>Laddar ner en fil och kontrollerar storlek och SHA-256; rapporterar antal byte.</summary>
    public static async Task<byte[]> Download(string url, long size, string sha256, IProgress<long>? progress)
    {
        using var response = await Net.Http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync();
        var data = new MemoryStream();
        var buffer = new byte[81920];
        for (int n; (n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0;)
        {
            data.Write(buffer, 0, n);
            // Each report is one chunk's byte count, not a running total, so the receiver must sum
            // them.
            progress?.Report(n);
        }
        var bytes = data.ToArray();
        // The whole body is buffered and checked before Apply writes anything, so a bad download
        // throws without touching the target.
        if (bytes.Length != size || !string.Equals(Sha256(bytes), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Checksum mismatch: " + url);
        return bytes;
    }

    public async Task Apply(SyncPlan plan, IProgress<long>? progress)
    {
        foreach (var file in plan.Needed)
        {
            var bytes = await Download(plan.Manifest.BaseUrl + "/" + file.Path, file.Size, file.Sha256, progress);
            var target = Target(file.Path);
            // Only the first overwrite of a file that existed before this tool installed it is
            // backed up. Later updates find the path in Installed or the backup already present.
            if (File.Exists(target) && !_state.Installed.ContainsKey(file.Path) && !File.Exists(OriginalPath(file.Path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(OriginalPath(file.Path))!);
                File.Copy(target, OriginalPath(file.Path));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
            _state.Installed[file.Path] = file.Sha256;
            Save();
        }
        foreach (var path in plan.ToDelete)
        {
            // Mutable files stay on disk but are dropped from the Installed record.
            if (!plan.Manifest.Files.Any(f => f.Path == path && f.Mutable)) Remove(path);
            _state.Installed.Remove(path);
            Save();
        }
    }

    public void SetDisabled(string modPath, bool disabled)
    {
        if (disabled) _state.Disabled.Add(modPath);
        else _state.Disabled.Remove(modPath);
        // This only records the choice; files change on the next Plan and Apply.
        Save();
    }

    public void RemoveAll()
    {
        // ToList snapshots the keys because the loop removes entries from the same dictionary.
        foreach (var path in _state.Installed.Keys.Where(p => !Safety.Blocked(p)).ToList())
        {
            Remove(path);
            _state.Installed.Remove(path);
        }
        Save();
    }

    /// <summary>Tar bort en installerad fil, lägger tillbaka originalet och rensar tomma mappar.</summary>
    void Remove(string path)
    {
        var target = Target(path);
        if (File.Exists(target)) File.Delete(target);
        // Moving the backup back restores the file that was there before the first overwrite.
        if (File.Exists(OriginalPath(path))) File.Move(OriginalPath(path), target);
        var root = path.StartsWith("game/", StringComparison.Ordinal) ? _gameDir : _profileDir;
        // Walks up from the file's folder, deleting empty directories until one is non-empty or
        // the root is reached. Example: root C:\G and target C:\G\BepInEx\plugins\a.dll delete
        // plugins, then BepInEx if empty, but never C:\G.
        for (var dir = Path.GetDirectoryName(target); dir != null && dir.Length > root.TrimEnd('/', '\\').Length
             && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
            Directory.Delete(dir);
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(_state));
    }
}
