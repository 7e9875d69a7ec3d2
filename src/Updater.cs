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

    public static readonly string Version = typeof(Net).Assembly.GetName().Version?.ToString(2) ?? "1.0";

    public static readonly System.Net.Http.HttpClient Http = Create();
}
