/*
 * Reads the service key from the environment or assembly metadata, asks the image service for a
 * sheet and keeps it, pulls the first inline picture out of a service reply, and turns pictures
 * into signature images. Cut converts a sheet to Pbgra32, builds a luminance map, and gets rule
 * lines and cells from SignatureGrid.Find. It paints over those lines with nearby pixels, then
 * copies each cell out for Signatures.Extract.
 * FakeGrid draws a sheet with the same three-by-two layout when no picture is generated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BetterPDF.App;

public static class SignatureAiPictures
{
    public static string Key
    {
        get
        {
            string? key = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            if (string.IsNullOrWhiteSpace(key))
                key = typeof(SignatureAiPictures).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                    .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "GeminiKey")
                    ?.Value;
            // A value made only of whitespace counts as no key and gives null.
            return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }
    }

    public sealed class Failure : Exception { public Failure(string message) : base(message) { } }

    public static Func<string, int, Task<BitmapSource>> Source { get; set; } = Fetch;

    /// <summary>
    /// One shared client for every request, so each call waits at most 60 seconds.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static string Dir => Path.Combine(Storage.Home, "ai-signatures");

    /// <summary>
    /// Asks the image model for a sheet of six signatures of the name, keeps it in Dir and returns
    /// it; a sheet kept for the same name and round is returned without asking again.
    /// </summary>
    public static async Task<BitmapSource> Fetch(string name, int round)
    {
        string kept = Path.Combine(Dir, Core.SignatureAi.KeptName(name, round));
        if (File.Exists(kept) && Decode(File.ReadAllBytes(kept)) is { } before) return before;
        string key = Key ?? throw new Failure("AI signatures are not set up: this copy has no key for the image service.");
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            contents = new[] { new { parts = new[] { new { text = Core.SignatureAi.Prompt(name, round) } } } },
            generationConfig = new { responseModalities = new[] { "IMAGE" } },
        });
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"https://generativelanguage.googleapis.com/v1beta/models/{Core.SignatureAi.Model}:generateContent")
            { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new("application/json");
        request.Headers.Add("x-goog-api-key", key);
        byte[] reply;
        try
        {
            using HttpResponseMessage response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new Failure($"The image service refused the request ({(int)response.StatusCode} {response.ReasonPhrase}).");
            reply = await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new Failure("The image service could not be reached: " + e.Message);
        }
        byte[] data = ImageData(reply) ?? throw new Failure("The image service sent no picture back.");
        BitmapSource sheet = Decode(data) ?? throw new Failure("The picture the image service sent can't be read.");
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(kept, data);
            Prune();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("ai: not kept: " + e.Message); }
        return sheet;
    }

    // The generated picture inside the reply, as raw bytes. null means there is
    // none.
    public static byte[] ImageData(byte[] json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Only the first candidate is read, and the first part holding inlineData wins. A
            // missing property, an empty candidate list or bad base64 ends in the catch and gives
            // null.
            foreach (JsonElement part in document.RootElement
                .GetProperty("candidates")[0].GetProperty("content").GetProperty("parts").EnumerateArray())
                if (part.TryGetProperty("inlineData", out JsonElement inline))
                    return Convert.FromBase64String(inline.GetProperty("data").GetString() ?? "");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException
            or InvalidOperationException or IndexOutOfRangeException or FormatException) { }
        return null;
    }

    /// <summary>
    /// OnLoad reads the whole stream at once, and freezing lets the frame be used from other
    /// threads. Unreadable data gives null.
    /// </summary>
    internal static BitmapSource Decode(byte[] data)
    {
        try
        {
            BitmapFrame frame = BitmapFrame.Create(new MemoryStream(data),
                BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Keeps the 60 newest files by write time and skips any file whose delete throws IOException.
    /// </summary>
    private static void Prune()
    {
        foreach (FileInfo old in new DirectoryInfo(Dir).GetFiles()
            .OrderByDescending(file => file.LastWriteTimeUtc).Skip(60))
            try { old.Delete(); } catch (IOException) { }
    }

    public static List<BitmapSource> Cut(BitmapSource sheet)
    {
        BitmapSource s = sheet.Format == PixelFormats.Pbgra32 ? sheet
            : new FormatConvertedBitmap(sheet, PixelFormats.Pbgra32, null, 0);
        int w = s.PixelWidth, h = s.PixelHeight;
        byte[] pixels = new byte[w * h * 4]; s.CopyPixels(pixels, w * 4, 0);
        var lum = new byte[w * h];
        // Pbgra32 stores bytes as blue, green, red, alpha. The weights 54, 183 and 19 add up to
        // 256, so white maps to 255*256/256 = 255.
        for (int i = 0; i < w * h; i++) lum[i] = (byte)((pixels[i * 4 + 2] * 54 + pixels[i * 4 + 1] * 183 + pixels[i * 4] * 19) / 256);
        Core.SignatureGrid.Cut grid = Core.SignatureGrid.Find(lum, w, h, 3, 2);
        foreach (Core.SignatureGrid.Cell line in grid.Lines)
        {
            // A line narrower than it is tall is taken as vertical.
            bool vertical = line.Width < line.Height;
            for (int y = line.Y; y < line.Y + line.Height; y++)
                for (int x = line.X; x < line.X + line.Width; x++)
                {
                    // Each pixel of a line takes the colour two pixels past its far edge, or three
                    // before its near edge when that would leave the image. For a vertical line at
                    // X=420 with Width=3, every pixel copies column 425.
                    int sx = vertical ? (line.X + line.Width + 2 < w ? line.X + line.Width + 2 : Math.Max(0, line.X - 3)) : x;
                    int sy = vertical ? y : (line.Y + line.Height + 2 < h ? line.Y + line.Height + 2 : Math.Max(0, line.Y - 3));
                    Buffer.BlockCopy(pixels, (sy * w + sx) * 4, pixels, (y * w + x) * 4, 4);
                }
        }
        var cells = new List<BitmapSource>();
        foreach (Core.SignatureGrid.Cell cell in grid.Cells)
        {
            var box = new byte[cell.Width * cell.Height * 4];
            // Cell rows are not next to each other in the sheet buffer, so they are copied one row
            // at a time.
            for (int y = 0; y < cell.Height; y++) Buffer.BlockCopy(pixels, ((cell.Y + y) * w + cell.X) * 4, box, y * cell.Width * 4, cell.Width * 4);
            var picture = Core.Signatures.Extract(box, cell.Width, cell.Height);
            // A null is added when nothing is extracted, so each list entry keeps its cell's
            // position.
            cells.Add(picture is (var p, var pw, var ph) ? SignatureImages.FromPixels(p, pw, ph) : null);
        }
        return cells;
    }

    public static BitmapSource FakeGrid(string name, int round)
    {
        string[] fonts = SignatureImages.Fonts;
        RenderTargetBitmap bitmap = SignatureImages.Render(1264, 848, dc =>
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(237, 237, 237)), null, new(0, 0, 1264, 848));
            var rule = new SolidColorBrush(Color.FromRgb(199, 199, 199));
            dc.DrawRectangle(rule, null, new(0, 848 / 2 - 1, 1264, 2));
            // The integer maths puts the column rules at 420 and 841 and the row rule at 423.
            for (int c = 1; c <= 2; c++) dc.DrawRectangle(rule, null, new(1264 * c / 3 - 1, 0, 2, 848));
            // With no fonts, only the background and rules are drawn.
            for (int cell = 0; cell < 3 * 2 && fonts.Length > 0; cell++)
            {
                // round moves the font choice. With 4 fonts and round 1, cell 0 uses font 1.
                BitmapSource typed = SignatureImages.Typed(name, fonts[(cell + round) % fonts.Length]);
                if (typed is null) continue;
                double cx = 1264 / 3.0, cy = 848 / 2.0;
                // Fits each name within 75% of a cell's width and 50% of its height, then centres
                // it. An 800x200 name gets min(316/800, 212/200) = 0.395.
                double scale = Math.Min(cx * 0.75 / typed.PixelWidth, cy * 0.5 / typed.PixelHeight);
                double w = typed.PixelWidth * scale, h = typed.PixelHeight * scale;
                dc.DrawImage(typed, new(cell % 3 * cx + (cx - w) / 2, cell / 3 * cy + (cy - h) / 2, w, h));
            }
        });
        bitmap.Freeze();
        return bitmap;
    }
}
