using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using PriveRex.Ui;

namespace PriveRex;

internal record ServerStatus(bool Online, int Players);

/// <summary>The launcher's window: the main page with its one big button, and the settings, mods, news,
/// feedback and confirm pages shown in its place.</summary>
internal sealed class MainForm : Form
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static string SettingsPath => Path.Combine(Program.AppDir, "settings.json");
    static string L(string key) => Localizer.Translate(key);
    static string LF(string key, params object[] args) => Localizer.TranslateFormat(key, args);
    /// <summary>Space between news posts, in px.</summary>
    const float PostGap = 24;
    static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.#");

    internal Settings Settings;
    internal Manifest? Manifest;
    internal SyncPlan? Plan;
    internal List<NewsPost>? Posts;
    Updater? _updater;
    internal Action? ButtonAction;
    internal string CaptionText = "";
    readonly List<FancyButton> _buttons = new();
    readonly List<Panel> _pages = new();
    readonly Panel _main, _settingsPage, _modsPage, _newsPage, _feedbackPage, _confirmPage;
    internal readonly FancyButton Button;
    readonly Label _ping, _folder, _settingsMessage, _fbSub, _fbDiscord, _fbHint, _confirmTitle, _confirmSub;
    internal readonly Label _newsState, _fbTitle, _fbMessage;
    readonly Label[] _install;
    readonly LinkLabel _newsLink;
    readonly FlowLayoutPanel _modsList;
    readonly PictureBox _newsCanvas;
    internal readonly TextBox _fbBox;
    readonly FancyButton _fbSend, _fbSkip, _confirmYes, _confirmNo;
    internal readonly FancyButton _remove;
    internal Action _onYes = () => { }, _onNo = () => { };
    string _fbKind = "first";
    List<NewsLayout> _layouts = new();

    public MainForm(bool afterUpdate, bool finishInstall, bool uninstall)
    {
        Text = "PriveRex";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 500);
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Ui(14, false);
        Settings = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath))! : new Settings("");

        _main = Page(null);
        Add(_main, new Label { Text = "PriveRex", Font = Theme.Ui(30, true), Bounds = new Rectangle(40, 28, 300, 44) });
        _newsLink = Link(_main, "news", 470, () => { Show(_newsPage!); LoadNews(); });
        Link(_main, "modsLink", 570, ShowMods);
        Link(_main, "settings", 650, ShowSettings);
        _install = new[] { "launcherInstallPath", Program.AppDir, "launcherInstallHint" }.Select((t, i) => Add(_main,
            new Label { Text = L(t), Bounds = new Rectangle(40, 170 + 30 * i, 680, 26), TextAlign = ContentAlignment.MiddleCenter, Visible = false,
                        ForeColor = i == 1 ? Theme.Text : Theme.Muted })).ToArray();
        _ping = Add(_main, new Label { Bounds = new Rectangle(20, 470, 720, 20), ForeColor = Theme.Muted, Font = Theme.Ui(12, false), Visible = false });
        Button = NewButton(_main, "play", new Rectangle(176, 334, 408, 136), () => ButtonAction?.Invoke(), true);
        Button.InsetCss = 12;
        Button.BottomCss = 72;
        Button.FontPx = 16;

        _settingsPage = Page("settings");
        Add(_settingsPage, new Label { Text = L("folderLabel"), Bounds = new Rectangle(40, 90, 680, 24), ForeColor = Theme.Muted });
        _folder = Add(_settingsPage, new Label { Bounds = new Rectangle(40, 116, 680, 24) });
        NewButton(_settingsPage, "changeFolder", new Rectangle(40, 150, 320, 44),
            () => PickFolder(error => _settingsMessage!.Text = error));
        NewButton(_settingsPage, "openLauncherFolder", new Rectangle(40, 210, 420, 44), () => Open(Program.AppDir));
        _remove = NewButton(_settingsPage, "removeAll", new Rectangle(40, 270, 420, 44), RemoveAll);
        _settingsMessage = Add(_settingsPage, new Label { Bounds = new Rectangle(40, 330, 680, 60), ForeColor = Theme.Error });

        _modsPage = Page("mods");
        _modsList = Add(_modsPage, new FlowLayoutPanel { Bounds = new Rectangle(40, 80, 680, 400), FlowDirection = FlowDirection.TopDown,
                                                         WrapContents = false, AutoScroll = true });

        _newsPage = Page("newsTitle");
        _newsState = Add(_newsPage, new Label { Bounds = new Rectangle(40, 80, 680, 24), ForeColor = Theme.Muted });
        var scroller = Add(_newsPage, new Panel { Bounds = new Rectangle(40, 110, 680, 316), AutoScroll = true });
        _newsCanvas = Add(scroller, new PictureBox { Bounds = new Rectangle(0, 0, 660, 10) });
        _newsCanvas.Paint += PaintNews;
        _newsCanvas.MouseMove += (_, e) => _newsCanvas.Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
        _newsCanvas.MouseClick += (_, e) => { if (LinkAt(e.Location) is { } url) Open(url); };
        NewButton(_newsPage, "gotIt", new Rectangle(260, 436, 240, 44), GotIt, true);

        _feedbackPage = Page(null);
        _fbTitle = Add(_feedbackPage, new Label { Bounds = new Rectangle(40, 40, 680, 40), Font = Theme.Ui(24, true) });
        _fbSub = Add(_feedbackPage, new Label { Bounds = new Rectangle(40, 86, 680, 48), ForeColor = Theme.Muted });
        _fbDiscord = Add(_feedbackPage, new Label { Text = L("fbDiscord"), Bounds = new Rectangle(40, 136, 680, 24), ForeColor = Theme.Muted });
        _fbHint = Add(_feedbackPage, new Label { Bounds = new Rectangle(46, 172, 660, 24), ForeColor = Theme.Muted, BackColor = Theme.Line });
        _fbBox = Add(_feedbackPage, new TextBox { Multiline = true, Bounds = new Rectangle(40, 166, 680, 170), BackColor = Theme.Line,
                                                 ForeColor = Theme.Text, BorderStyle = BorderStyle.None });
        _fbBox.TextChanged += (_, _) => _fbHint.Visible = _fbBox.Visible && _fbBox.Text.Length == 0;
        _fbHint.Click += (_, _) => _fbBox.Focus();
        _fbMessage = Add(_feedbackPage, new Label { Bounds = new Rectangle(40, 344, 680, 24), ForeColor = Theme.Error });
        _fbSend = NewButton(_feedbackPage, "fbSend", new Rectangle(40, 400, 320, 48), SendFeedback, true);
        _fbSkip = NewButton(_feedbackPage, "fbSkip", new Rectangle(400, 400, 320, 48), FeedbackDone);

        _confirmPage = Page(null);
        _confirmTitle = Add(_confirmPage, new Label { Bounds = new Rectangle(40, 120, 680, 40), Font = Theme.Ui(24, true), TextAlign = ContentAlignment.MiddleCenter });
        _confirmSub = Add(_confirmPage, new Label { Bounds = new Rectangle(80, 170, 600, 90), ForeColor = Theme.Muted, TextAlign = ContentAlignment.TopCenter });
        _confirmYes = NewButton(_confirmPage, "fbDelete", new Rectangle(100, 300, 260, 48), () => _onYes(), true);
        _confirmNo = NewButton(_confirmPage, "fbChanged", new Rectangle(400, 300, 260, 48), () => _onNo());

        var clock = Stopwatch.StartNew();
        double last = 0;
        var frame = new System.Windows.Forms.Timer { Interval = 16, Enabled = true };
        frame.Tick += (_, _) =>
        {
            float dt = (float)(clock.Elapsed.TotalSeconds - last);
            last = clock.Elapsed.TotalSeconds;
            foreach (var b in _buttons.Where(b => b.Visible && b.Parent!.Visible))
            {
                b.PollHover();
                var dirty = b.Tick(dt);
                if (!dirty.IsEmpty) b.Invalidate(dirty);
            }
        };
        var status = new System.Windows.Forms.Timer { Interval = 30000 };
        status.Tick += (_, _) => RefreshStatus();
        Disposed += (_, _) => { frame.Dispose(); status.Dispose(); };

        if (afterUpdate) SelfUpdate.CleanupLeftovers();
        if (finishInstall) Installer.Register();
        if (uninstall) { ShowFeedback("uninstall"); return; }
        Show(_main);
        if (!Installer.IsInstalled && !finishInstall) { OfferInstall(); return; }
        if (Settings.FeedbackPending) ShowFeedback("first");
        Check();
        Button.StatusLoading = true;
        RefreshStatus();
        status.Start();
        LoadNews();
    }

    // --- building blocks ---

    static T Add<T>(Control parent, T control) where T : Control
    {
        parent.Controls.Add(control);
        return control;
    }

    /// <summary>A page filling the window, with its title and a "back" link when it has a title.</summary>
    Panel Page(string? title)
    {
        var page = Add(this, new Panel { Dock = DockStyle.Fill, Visible = false });
        _pages.Add(page);
        if (title == null) return page;
        Add(page, new Label { Text = L(title), Font = Theme.Ui(22, true), Bounds = new Rectangle(40, 30, 560, 36) });
        Link(page, "back", 650, () => Show(_main));
        return page;
    }

    LinkLabel Link(Control parent, string key, int x, Action click)
    {
        var link = Add(parent, new LinkLabel { Text = L(key), Location = new Point(x, 42), AutoSize = true,
                                               LinkColor = Theme.Muted, ActiveLinkColor = Theme.Accent });
        link.LinkClicked += (_, _) => click();
        return link;
    }

    FancyButton NewButton(Control parent, string key, Rectangle bounds, Action click, bool primary = false)
    {
        var b = Add(parent, new FancyButton { Text = L(key), Bounds = bounds, Primary = primary, FontPx = 13, Radius = 10, InsetCss = 1, BottomCss = 1 });
        b.Click += (_, _) => click();
        _buttons.Add(b);
        return b;
    }

    void Show(Panel page)
    {
        foreach (var p in _pages) p.Visible = p == page;
    }

    void Save(Settings settings)
    {
        Settings = settings;
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
    }

    /// <summary>Opens a folder or a link with the system's opener.</summary>
    static void Open(string target) => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{target}\"") { UseShellExecute = false })?.Dispose();

    void Caption(string text, bool error = false)
    {
        CaptionText = text;
        Button.SetCaption(text, error);
    }

    void SetButton(string key, Action action, bool close = false)
    {
        Button.Text = L(key);
        Button.Busy = false;
        Button.Progress = null;
        Button.CloseStyle = close;
        ButtonAction = action;
    }

    void Busy(string caption)
    {
        Caption(caption);
        Button.Busy = true;
        ButtonAction = null;
    }

    IProgress<long> ProgressFor(long total)
    {
        long done = 0;
        Button.Progress = 0;
        // Reports are posted, so one may arrive after the button moved on: those are dropped.
        return new Progress<long>(n => { if (Button.Progress != null) Button.Progress = total > 0 ? (double)(done += n) / total : 1; });
    }

    // --- install, game folder, update check, updates ---

    void OfferInstall()
    {
        foreach (var label in _install) label.Visible = true;
        SetButton("installLauncherAndMods", () =>
        {
            Busy(L("installing"));
            try { Installer.Install(); Close(); }
            catch (Exception e) { Caption(LF("installFailed", e.Message), true); SetButton("installLauncherAndMods", OfferInstall); }
        });
    }

    void PickFolder(Action<string> showError)
    {
        using var dialog = new FolderBrowserDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!SteamLocator.IsValheimDir(dialog.SelectedPath)) { showError(L("badFolder")); return; }
        Save(Settings with { GameDir = dialog.SelectedPath });
        _folder.Text = Settings.GameDir;
        Check();
    }

    internal async void Check()
    {
        if (Settings.GameDir is not { Length: > 0 } dir || !SteamLocator.IsValheimDir(dir))
        {
            dir = SteamLocator.FindValheim();
            if (dir == null) { Caption(L("notFound"), true); SetButton("pickFolder", () => PickFolder(e => Caption(e, true))); return; }
            Save(Settings with { GameDir = dir });
        }
        Busy(L("checking"));
        try { Manifest = JsonSerializer.Deserialize<Manifest>(await Net.Http.GetStringAsync(Endpoints.Manifest), Json)!; }
        catch { Caption(L("offline"), true); SetButton("retry", Check); return; }
        if (Manifest.Launcher is { } launcher && !string.Equals(launcher.Sha256,
                Updater.Sha256(File.ReadAllBytes(SelfUpdate.ExePath)), StringComparison.OrdinalIgnoreCase))
        {
            Caption(LF("updateNeededLauncher", Mb(launcher.Size)));
            SetButton("update", () => UpdateSelf(launcher));
            return;
        }
        _updater = new Updater(dir, Path.Combine(Program.AppDir, "profile"));
        ShowPlan();
    }

    void ShowPlan()
    {
        Plan = _updater!.Plan(Manifest!);
        if (Plan.UpToDate) { Caption(""); SetButton("play", Play); }
        else { Caption(LF("updateNeededMods", Mb(Plan.DownloadBytes))); SetButton("update", UpdateMods); }
    }

    async void UpdateMods()
    {
        Busy("");
        try { await _updater!.Apply(Plan!, ProgressFor(Plan!.DownloadBytes)); ShowPlan(); }
        catch (UnauthorizedAccessException) { Caption(L("needAdmin"), true); SetButton("retry", Check); }
        catch { Caption(L("offline"), true); SetButton("retry", Check); }
    }

    async void UpdateSelf(LauncherInfo launcher)
    {
        Busy("");
        try
        {
            var url = new Uri(new Uri(Endpoints.Manifest), "PriveRex.exe").ToString();
            File.WriteAllBytes(SelfUpdate.NewPath, await Updater.Download(url, launcher.Size, launcher.Sha256, ProgressFor(launcher.Size)));
            SelfUpdate.SwapAndRestart();
            Close();
        }
        catch (Exception e) { Caption(LF("selfUpdateFailed", e.Message), true); SetButton("retry", Check); }
    }

    // --- server status and ping ---

    internal static StatusRow RowFor(ServerStatus? status) => status switch
    {
        null => new StatusRow(DotKind.Unreachable, L("serverUnreachable"), L("maintenance"), null),
        { Online: true } => new StatusRow(DotKind.Online, L("serverOnline"), L("currentOnline"), status.Players.ToString()),
        _ => new StatusRow(DotKind.Offline, L("serverOffline"), L("maintenance"), null),
    };

    async void RefreshStatus()
    {
        ServerStatus? status = null;
        try { status = JsonSerializer.Deserialize<ServerStatus>(await Net.Http.GetStringAsync(Endpoints.Status), Json); }
        catch { }
        Button.StatusLoading = false;
        Button.SetStatusRow(RowFor(status));
        if (status?.Online == true) Button.PulseHalo();
        var ping = await PingClient.MeasureAsync();
        _ping.Visible = ping != null;
        if (ping is int ms)
            _ping.Text = LF("ping", ms) + " " + L(ms < 40 ? "pingGreat" : ms < 80 ? "pingGood" : ms < 150 ? "pingOk" : "pingBad");
    }

    // --- play ---

    void Play()
    {
        var steam = SteamLocator.SteamExe();
        if (steam == null) { Caption(L("noSteam"), true); return; }
        var args = $"-applaunch {SteamLocator.ValheimAppId} +connect {Manifest!.Server}";
        if (Endpoints.IsDebug) args += $" -savedir \"{Safety.DebugSaveDir(Program.AppDir)}\"";
        try { Process.Start(new ProcessStartInfo(steam, args) { UseShellExecute = false })?.Dispose(); }
        catch (Win32Exception) { Caption(L("launchCancelled"), true); return; }
        Busy(L("launching"));
        WatchGame();
    }

    async void WatchGame()
    {
        Process? game = null;
        for (var i = 0; i < 60 && game == null; i++)
        {
            await Task.Delay(500);
            game = Process.GetProcessesByName("valheim").FirstOrDefault();
        }
        if (game == null) { Caption(L("gameNotStarted"), true); SetButton("play", Play); return; }
        var started = DateTime.Now;
        Caption(L("gameRunning"));
        SetButton("closeGame", async () =>
        {
            Busy(L("closing"));
            if (game.CloseMainWindow()) await Task.Delay(5000);
            try { game.Kill(); } catch (InvalidOperationException) { }
        }, true);
        // Polled: Mono's WaitForExit does not wait for a process it did not start.
        while (Process.GetProcessesByName("valheim").Length > 0) await Task.Delay(1000);
        bool first = Settings.PlayMinutes == 0;
        Save(Settings with
        {
            PlayMinutes = Settings.PlayMinutes + Math.Max(1, (int)(DateTime.Now - started).TotalMinutes),
            FeedbackPending = Settings.FeedbackPending || first,
        });
        Caption("");
        SetButton("play", Play);
        if (first) ShowFeedback("first");
    }

    // --- feedback and confirm ---

    internal void ShowFeedback(string kind)
    {
        _fbKind = kind;
        var form = kind == "first" ? "First" : "Uninstall";
        _fbTitle.Text = L("fbTitle" + form);
        _fbSub.Text = L("fbSub" + form);
        _fbHint.Text = L("fbHint" + form);
        _fbMessage.Text = _fbBox.Text = "";
        _fbBox.Visible = _fbDiscord.Visible = _fbSend.Visible = _fbHint.Visible = true;
        _fbSkip.Text = L("fbSkip");
        Show(_feedbackPage);
    }

    internal async void SendFeedback()
    {
        if (_fbBox.Text.Trim().Length == 0) { _fbMessage.Text = L("fbEmpty"); return; }
        var body = JsonSerializer.Serialize(new { text = _fbBox.Text, kind = _fbKind, minutes = Settings.PlayMinutes, version = Net.Version });
        try
        {
            using var response = await Net.Http.PostAsync(Endpoints.SiteBase + "/api/feedback",
                new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }
        catch { _fbMessage.Text = L("fbFailed"); return; }
        _fbTitle.Text = L("fbThanks");
        _fbSub.Text = L("fbThanksSub");
        _fbMessage.Text = "";
        _fbBox.Visible = _fbDiscord.Visible = _fbSend.Visible = _fbHint.Visible = false;
        _fbSkip.Text = L("gotIt");
        if (_fbKind == "first") Save(Settings with { FeedbackPending = false });
    }

    /// <summary>Skip, or "gotIt" after the thanks: back to the launcher, or on to the uninstall confirm.</summary>
    void FeedbackDone()
    {
        if (_fbKind == "first") { Save(Settings with { FeedbackPending = false }); Show(_main); return; }
        Confirm("fbConfirmTitle", L("fbConfirmSub"), "fbDelete", "fbChanged", () => Uninstall(_confirmSub), Close);
    }

    /// <summary>Removes the mods and the launcher and closes; a failure is shown in <paramref name="message"/>.</summary>
    void Uninstall(Label message)
    {
        try { Uninstaller.RemoveEverything(Settings.GameDir); Close(); }
        catch (Exception e) { message.Text = LF("removeFailed", e.Message); }
    }

    void Confirm(string title, string text, string yes, string no, Action onYes, Action onNo)
    {
        _confirmTitle.Text = L(title);
        _confirmSub.Text = text;
        _confirmYes.Text = L(yes);
        _confirmNo.Text = L(no);
        _onYes = onYes;
        _onNo = onNo;
        Show(_confirmPage);
    }

    // --- settings ---

    internal void ShowSettings()
    {
        _folder.Text = Settings.GameDir is { Length: > 0 } dir ? dir : L("noFolder");
        _settingsMessage.Text = "";
        _remove.Text = L("removeAll");
        _remove.Danger = false;
        Show(_settingsPage);
    }

    internal void RemoveAll()
    {
        if (!_remove.Danger) { _remove.Text = L("removeConfirm"); _remove.Danger = true; return; }
        Uninstall(_settingsMessage);
    }

    // --- mods ---

    void ShowMods()
    {
        _modsList.Controls.Clear();
        Label Line(string text, Color color, float px = 14, bool bold = false) => Add(_modsList, new Label
            { Text = text, ForeColor = color, Font = Theme.Ui(px, bold), MaximumSize = new Size(650, 0), AutoSize = true });
        if (Manifest == null || Plan == null) Line(L("modsUnavailable"), Theme.Muted);
        else
        {
            Line(L("modsHint"), Theme.Muted).Margin = new Padding(0, 0, 0, 12);
            foreach (var mod in Manifest.ModsInPack.Where(m => m.IsListed))
            {
                var box = Add(_modsList, new CheckBox { Text = mod.Name, AutoSize = true, AutoCheck = false, Enabled = !mod.Required,
                                                       Checked = mod.Required || !Plan.Disabled.Contains(mod.Path) });
                box.Click += (_, _) => ToggleMod(mod, !box.Checked);
                if (mod.Description.Length > 0) Line(mod.Description, Theme.Muted, 12).Margin = new Padding(20, 0, 0, 8);
            }
            int hidden = Manifest.ModsInPack.Count(m => !m.IsListed);
            if (hidden > 0) Line(LF("modsHidden", Localizer.ModsCount(hidden)), Theme.Muted, 12);
        }
        Show(_modsPage);
    }

    internal void ToggleMod(ModInfo mod, bool on)
    {
        if (on && mod.Warning != null)
        {
            Confirm("enableTitle", mod.Warning, "enableYes", "enableCancel", () => ToggleMod(mod with { Warning = null }, true), ShowMods);
            return;
        }
        try { _updater!.SetDisabled(mod.Path, !on); ShowPlan(); ShowMods(); }
        catch (Exception e) { Line(LF("modToggleFailed", e.Message)); }
        void Line(string text) => Add(_modsList, new Label { Text = text, ForeColor = Theme.Error, AutoSize = true });
    }

    // --- news ---

    internal async void LoadNews()
    {
        _newsState.Text = L("newsLoading");
        try { Posts = await Task.Run(News.Fetch); }
        catch { Posts = null; }
        _newsState.Text = Posts == null ? L("newsFailed") : Posts.Count == 0 ? L("noNews") : "";
        _newsLink.Text = L("news") + (Unread ? " ●" : "");
        foreach (var layout in _layouts) layout.Dispose();
        _layouts = (Posts ?? new()).Select(p => News.Layout(p, _newsCanvas.Width, Button.DeviceDpi / 96f)).ToList();
        _newsCanvas.Height = (int)_layouts.Sum(l => l.Height + PostGap) + 1;
        ((Panel)_newsCanvas.Parent!).AutoScrollPosition = Point.Empty;
        _newsCanvas.Invalidate();
    }

    internal bool Unread => Posts is { Count: > 0 } && Posts.Max(p => p.Ts) > Settings.SeenNewsTs;

    void PaintNews(object? sender, PaintEventArgs e)
    {
        Theme.Prepare(e.Graphics);
        float top = 0;
        foreach (var layout in _layouts)
        {
            foreach (var (x, y, draw) in layout.Items) draw(e.Graphics, x, top + y);
            top += layout.Height + PostGap;
        }
    }

    string? LinkAt(Point p)
    {
        float top = 0;
        foreach (var layout in _layouts)
        {
            foreach (var (x, y, w, h, url) in layout.Links)
                if (p.X >= x && p.X < x + w && p.Y >= top + y && p.Y < top + y + h) return url;
            top += layout.Height + PostGap;
        }
        return null;
    }

    internal void GotIt()
    {
        if (Posts is { Count: > 0 }) Save(Settings with { SeenNewsTs = Posts.Max(p => p.Ts) });
        _newsLink.Text = L("news");
        Show(_main);
    }
}
