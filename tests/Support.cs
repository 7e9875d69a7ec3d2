/*
 * Shared fixtures for the tests: a throwaway HTTP site on localhost, helpers that open the main
 * window on the test thread and pump its messages, and builders for game folders and pack files.
 * TestSite sets process-wide environment variables, and Ui.Window wipes Program.AppDir, so
 * parallel test runs are turned off for the whole assembly. Ui.Serve publishes a file on a site
 * and returns the matching manifest entry, with its hash and size taken from the same bytes.
 */
using System.Net;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriveRex.Tests;

/// <summary>A site on localhost for one test: serves what <see cref="Files"/> holds, records POST bodies and
/// aims the launcher's endpoints at itself.</summary>
sealed class TestSite : IDisposable
{
    readonly HttpListener _listener = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly List<string> Posts = new();
    public int PostStatus = 200;
    public readonly string Url;

    public TestSite()
    {
        // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so that
        // HttpListener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The request loop runs in the background until Dispose closes the listener.
        Task.Run(Serve);
        // These variables point the launcher's site, manifest and status endpoints at this
        // listener, and they stay set for later tests in the same process.
        Environment.SetEnvironmentVariable("LANDETO_SITE", Url.TrimEnd('/'));
        Environment.SetEnvironmentVariable("LANDETO_MANIFEST", Url + "launcher/manifest.json");
        Environment.SetEnvironmentVariable("LANDETO_STATUS", Url + "api/status");
    }

    /// <summary>
    /// Web defaults write camelCase property names, so records and anonymous objects are served in
    /// that shape.
    /// </summary>
    public void Json(string path, object value) =>
        Files[path] = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Keys in Files are paths without the leading slash, for example "pack/game/a.dll".
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            var response = context.Response;
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                // Posts is locked because the test thread reads it while this loop adds to it.
                lock (Posts) Posts.Add(reader.ReadToEnd());
                // A test can set PostStatus, for example to 500, to make a feedback send fail.
                response.StatusCode = PostStatus;
            }
            else if (Files.TryGetValue(path, out var body)) response.OutputStream.Write(body, 0, body.Length);
            else response.StatusCode = 404;
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

static class Ui
{
    /// <summary>
    /// Goes four folders up from the test output folder to reach the repository root.
    /// </summary>
    public static string Repo => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>A fresh main window, settings and profile cleared, marshalling its awaits onto this thread.</summary>
    public static MainForm Window(Settings? settings = null)
    {
        // With this context, awaits inside the form resume on the test thread, and the DoEvents
        // call in Until lets them run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (Directory.Exists(Program.AppDir)) Directory.Delete(Program.AppDir, true);
        Directory.CreateDirectory(Program.AppDir);
        if (settings != null) File.WriteAllText(Path.Combine(Program.AppDir, "settings.json"), JsonSerializer.Serialize(settings));
        var form = new MainForm(false, false, false);
        form.Show();
        return form;
    }

    /// <summary>
    /// Polls the condition and pumps Windows messages between checks so that posted continuations
    /// can run. It throws TimeoutException once the given seconds (30 by default) have passed.
    /// </summary>
    public static void Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static string GameDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // Every game folder starts with an empty valheim.exe, beside whatever files a test writes.
        File.WriteAllText(Path.Combine(dir, "valheim.exe"), "");
        return dir;
    }

    public static ManifestFile Serve(TestSite site, string path, string content, bool keepExisting = false, bool mutable = false)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        // Files are served under "pack/", which tests pair with a manifest base of site.Url +
        // "pack".
        site.Files["pack/" + path] = bytes;
        return new ManifestFile(path, Updater.Sha256(bytes), bytes.Length, keepExisting, mutable);
    }
}
