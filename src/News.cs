using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriveRex.Ui;

namespace PriveRex;

/// <summary>Reads the site's news and lays each post out into a <see cref="NewsLayout"/>.</summary>
internal static class News
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new ImageUrl() } };
    static readonly Graphics Measurer = Graphics.FromImage(new Bitmap(1, 1));

    public static List<NewsPost> Fetch() => JsonSerializer.Deserialize<List<NewsPost>>(
        Net.Http.GetStringAsync(Endpoints.SiteBase + "/api/news").Result, Json)!;

    /// <summary>A block's picture is given by its address on the site and loaded with the post.</summary>
    sealed class ImageUrl : JsonConverter<Bitmap>
    {
        public override Bitmap Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            new(new MemoryStream(Net.Http.GetByteArrayAsync(new Uri(new Uri(Endpoints.SiteBase + "/"), reader.GetString())).Result));

        public override void Write(Utf8JsonWriter writer, Bitmap value, JsonSerializerOptions options) =>
            throw new NotSupportedException();
    }

    static float Offset(string align, float free) => align == "center" ? free / 2 : align == "right" ? free : 0;

    public static NewsLayout Layout(NewsPost post, float width, float scale)
    {
        var layout = new NewsLayout { Post = post, Width = width, Scale = scale };
        var date = DateTimeOffset.FromUnixTimeSeconds(post.Ts).LocalDateTime.ToString("d MMMM yyyy");
        float y = Flow(layout, [new(post.Summary, true, false, false)], 17, Theme.Text, 0, 0, "left");
        y = Flow(layout, [new(date, false, false, false)], 12, Theme.Muted, 0, y, "left") + 10 * scale;
        foreach (var block in post.Blocks)
        {
            if (block.Type == "image" && block.Image is { } img)
            {
                float w = Math.Min(width, (block.Width > 0 ? block.Width : img.Width) * scale), h = w * img.Height / img.Width;
                layout.Items.Add((Offset(block.Align, width - w), y, (g, x, top) => g.DrawImage(img, x, top, w, h)));
                y += h;
            }
            else if (block.Type == "list")
                foreach (var item in block.Items ?? new())
                {
                    var bullet = Theme.Ui(14 * scale, false);
                    layout.Items.Add((4 * scale, y, (g, x, top) => Theme.DrawText(g, "•", bullet, layout.Brush(Theme.Text), x, top)));
                    y = Flow(layout, item, 14, Theme.Text, 20 * scale, y, block.Align);
                }
            else y = Flow(layout, block.Runs ?? new(), block.Type == "heading" ? 19 : 14, Theme.Text, 0, y, block.Align);
            y += 10 * scale;
        }
        layout.Height = y;
        return layout;
    }

    /// <summary>Splits the runs into words, wraps them into lines of the layout's width and places each line by the
    /// alignment. Web addresses become links. Returns the y under the last line.</summary>
    static float Flow(NewsLayout layout, List<NewsRun> runs, float px, Color color, float indent, float y, string align)
    {
        float max = layout.Width - indent, lineH = 0;
        var lines = new List<NewsLine> { new() };
        var order = new List<NewsRun>();
        foreach (var run in runs)
            foreach (var word in run.Text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var font = Theme.Ui(px * layout.Scale, run.Bold);
                lineH = Math.Max(lineH, Theme.LineHeight(font));
                float w = Theme.Measure(Measurer, word, font), x = lines[^1].Toks.LastOrDefault() is { } last ? last.X + last.Advance : 0;
                if (x > 0 && x + w > max) { lines.Add(new NewsLine()); x = 0; }
                bool link = word.StartsWith("http://", StringComparison.Ordinal) || word.StartsWith("https://", StringComparison.Ordinal);
                lines[^1].Toks.Add(new NewsTok(word, font, x, w, Theme.Measure(Measurer, word + " ", font), link ? word : null));
                lines[^1].Width = x + w;
                order.Add(run);
            }
        if (lineH == 0) lineH = Theme.LineHeight(Theme.Ui(px * layout.Scale, false));
        int k = 0;
        foreach (var line in lines)
        {
            float ox = indent + Offset(align, max - line.Width);
            foreach (var tok in line.Toks)
            {
                var run = order[k++];
                var brush = layout.Brush(tok.Url != null ? Theme.Accent : color);
                bool under = run.Under || tok.Url != null;
                float thick = Math.Max(1, layout.Scale);
                layout.Items.Add((ox + tok.X, y, (g, x, top) =>
                {
                    Theme.DrawText(g, tok.Text, tok.Font, brush, x, top);
                    if (under) g.FillRectangle(brush, x, top + lineH * 0.92f, tok.W, thick);
                    if (run.Strike) g.FillRectangle(brush, x, top + lineH * 0.55f, tok.W, thick);
                }));
                if (tok.Url != null) layout.Links.Add((ox + tok.X, y, tok.W, lineH, tok.Url));
            }
            y += lineH;
        }
        return y;
    }
}
