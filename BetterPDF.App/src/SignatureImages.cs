/*
 * The signatures kept under Storage.Home, and the picture work of the signature window: decoding
 * and encoding PNGs, cutting a signature out of a photo, writing a name in a handwriting font, and
 * drawing into a bitmap. Kept files are named by their content, so keeping one again only marks it
 * as just used; the most recently used come first.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BetterPDF.App;

public static class SignatureImages
{
    static string Dir => Path.Combine(Storage.Home, "signatures");

    /// <summary>Common handwriting fonts; Fonts keeps the ones this machine has.</summary>
    static readonly string[] Handwriting =
        ["Segoe Script", "Ink Free", "Lucida Handwriting", "Brush Script MT", "Freestyle Script",
         "Bradley Hand ITC", "Mistral", "Edwardian Script ITC", "Vladimir Script", "Segoe Print"];

    public static string[] Fonts { get; } =
        [.. Handwriting.Where(f => System.Windows.Media.Fonts.SystemFontFamilies.Any(s => s.Source == f))];

    public static void Save(byte[] png)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(Path.Combine(Dir, Convert.ToHexStringLower(SHA256.HashData(png)[..12]) + ".png"), png);
    }

    public static List<string> All =>
        Directory.Exists(Dir)
            ? [.. new DirectoryInfo(Dir).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName)]
            : [];

    public static void Touch(string path) => File.SetLastWriteTimeUtc(path, DateTime.UtcNow);

    public static void Remove(string path) => File.Delete(path);

    public static BitmapSource? Decode(byte[]? data) => data is null ? null : SignatureAiPictures.Decode(data);

    public static byte[] Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A bitmap of the premultiplied BGRA pixels Core.Signatures.Extract returns.</summary>
    public static BitmapSource FromPixels(byte[] pixels, int width, int height)
    {
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        image.Freeze();
        return image;
    }

    /// <summary>The signature in a photo or scan, null when the file can't be read or holds none.</summary>
    public static BitmapSource? FromFile(string path)
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        if (Decode(data) is not { } picture) return null;
        var s = new FormatConvertedBitmap(picture, PixelFormats.Pbgra32, null, 0);
        var pixels = new byte[s.PixelWidth * s.PixelHeight * 4];
        s.CopyPixels(pixels, s.PixelWidth * 4, 0);
        return Core.Signatures.Extract(pixels, s.PixelWidth, s.PixelHeight) is (var p, var w, var h) ? FromPixels(p, w, h) : null;
    }

    /// <summary>The name written in the font, null for a blank name.</summary>
    public static BitmapSource? Typed(string name, string font)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var text = new FormattedText(name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            72, Brushes.Black, 1.0);
        int w = (int)Math.Ceiling(text.WidthIncludingTrailingWhitespace) + 24, h = (int)Math.Ceiling(text.Height) + 24;
        var image = Render(w, h, dc => dc.DrawText(text, new Point(12, 12)));
        image.Freeze();
        return image;
    }

    public static RenderTargetBitmap Render(int width, int height, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        var bitmap = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }
}
