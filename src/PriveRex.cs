using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PriveRex;

internal record Settings(string GameDir, long SeenNewsTs = 0, bool FeedbackPending = false, int PlayMinutes = 0);

// --- news renderer data: typed block AST, laid-out tokens and lines, and the
//     offscreen layout with its draw items and link hit areas. ---

internal record NewsRun(string Text, bool Bold, bool Under, bool Strike);
internal record NewsBlock(string Type, string Align, List<NewsRun>? Runs,
                          List<List<NewsRun>>? Items, int Width, Bitmap? Image);
internal record NewsPost(long Ts, string Summary, List<NewsBlock> Blocks);

internal record NewsTok(string Text, Font Font, float X, float W, float Advance, string? Url = null);
internal class NewsLine
{
    public readonly List<NewsTok> Toks = new();
    public float Width;
}

internal sealed class NewsLayout : IDisposable
{
    public NewsPost Post = null!;
    public float Height;
    public float Scale;
    public float Width;
    private readonly Dictionary<Color, SolidBrush> _brushes = new();
    public SolidBrush Brush(Color c)
    {
        if (!_brushes.TryGetValue(c, out var b)) _brushes[c] = b = new SolidBrush(c);
        return b;
    }
    public void Dispose()
    {
        foreach (var b in _brushes.Values) b.Dispose();
        _brushes.Clear();
    }
    public readonly List<(float X, float Y, Action<Graphics, float, float> Draw)> Items = new();
    public readonly List<(float X, float Y, float W, float H, string Url)> Links = new();
}

// Latency to the site host: the average of up to three ICMP pings; if none answer,
// the fastest of three TCP connects to the site's port. Null when nothing answers.
internal static class PingClient
{
    public static async Task<int?> MeasureAsync()
    {
        Uri site;
        try { site = new Uri(Endpoints.Site); } catch { return null; }
        var icmp = new List<long>();
        try
        {
            using var p = new Ping();
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var r = await p.SendPingAsync(site.Host, 2000);
                    if (r.Status == IPStatus.Success) icmp.Add(r.RoundtripTime);
                }
                catch { }
                await Task.Delay(150);
            }
        }
        catch { }
        if (icmp.Count > 0) return (int)Math.Round(icmp.Average());
        var tcp = new List<long>();
        for (int i = 0; i < 3; i++)
        {
            try
            {
                var watch = Stopwatch.StartNew();
                using var c = new TcpClient();
                using var cts = new CancellationTokenSource(2000);
                await c.ConnectAsync(site.Host, site.Port, cts.Token);
                watch.Stop();
                tcp.Add(watch.ElapsedMilliseconds);
            }
            catch { }
        }
        return tcp.Count > 0 ? (int)tcp.Min() : null;
    }
}

internal static class Platform
{
    public static string AppDir()
    {
        // Per-user LocalAppData folder, with a separate folder name in debug mode.
        string dir = Endpoints.IsDebug ? "PriveRexDebug" : "PriveRex";
        string baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir);
        // A non-ASCII per-user path without settings falls back to the shared machine
        // folder, but only if settings already exist there.
        if (baseDir.Any(c => c > 127) && !File.Exists(Path.Combine(baseDir, "settings.json")))
        {
            string shared = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), dir);
            if (File.Exists(Path.Combine(shared, "settings.json"))) return shared;
        }
        return baseDir;
    }
}

internal static class Program
{
    public static readonly string AppDir = Platform.AppDir();

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With --uninstall the app directory is not created, so the uninstall does not
        // recreate what it removes; the mode is passed on to MainForm.
        bool uninstall = args.Contains("--uninstall");
        if (!uninstall) Directory.CreateDirectory(AppDir);
        Application.Run(new MainForm(args.Contains("--after-update"),
                                     args.Contains("--finish-install"),
                                     uninstall));
    }
}
