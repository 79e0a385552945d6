/*
 * Packs pages for the clipboard by splicing bytes rather than serializing an object. The bytes
 * from Annotation.Encode go in unchanged under "marks", and the PDF goes in as base64 text under
 * "pdf". Decode parses the payload with JsonDocument and rebuilds each mark through
 * Annotation.Read. Format names the pasteboard type.
 */
using System.Text;
using System.Text.Json;

namespace BetterPDF.Core;

/// <summary>The clipboard's own payload for whole pages: the PDF bytes of some
/// pages together with the markup those pages carry, packed into one JSON
/// object.</summary>
public static class ClipPages
{
    /// <summary>The pasteboard type of the payload.</summary>
    public const string Format = "BetterPDF.Pages";

    /// <summary>The payload — the marks' JSON and the PDF bytes as base64 text,
    /// since a JSON string carries text only.</summary>
    public static byte[] Encode(byte[] pdf, IEnumerable<Annotation> marks)
    {
        byte[] list = Annotation.Encode(marks);
        List<byte> json = [];
        json.AddRange("{\"marks\":"u8.ToArray());
        json.AddRange(list);
        json.AddRange(",\"pdf\":\""u8.ToArray());
        // Base64 text holds no quotes or backslashes, so it can go inside the JSON string without
        // escaping.
        json.AddRange(Encoding.ASCII.GetBytes(Convert.ToBase64String(pdf)));
        json.AddRange("\"}"u8.ToArray());
        return [.. json];
    }

    /// <summary>Reads back what <see cref="Encode"/> wrote — the marks ride their
    /// existing decoder, and anything that doesn't parse decodes to null.</summary>
    public static (byte[] pdf, List<Annotation> marks)? Decode(byte[] bytes)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(bytes);
            // A missing "pdf" key, a non-string value, bad base64 or malformed JSON each throw one
            // of the caught exceptions, so the result is null.
            byte[] pdf = Convert.FromBase64String(doc.RootElement.GetProperty("pdf").GetString()!);
            // A missing or non-array "marks" yields no marks rather than failure, and entries Read
            // can't turn into an Annotation are skipped.
            List<Annotation> marks = doc.RootElement.TryGetProperty("marks", out JsonElement ms)
                && ms.ValueKind == JsonValueKind.Array
                ? [.. ms.EnumerateArray().Select(Annotation.Read).OfType<Annotation>()]
                : [];
            return (pdf, marks);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException
                                      or InvalidOperationException or FormatException) { return null; }
    }
}
