/*
 * Builds JSON text in the order it is appended. Raw text goes in as given, strings are quoted and
 * escaped, numbers are written invariant (whole numbers without a fraction), and kept nodes are
 * written as compact JSON. Every append returns the writer so calls chain.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BetterPDF.Core;

public sealed class SwiftJsonWriter
{
    private readonly StringBuilder text = new();

    public SwiftJsonWriter Raw(string s) { text.Append(s); return this; }

    /// <summary>A quoted JSON string, escaped by the serializer.</summary>
    public SwiftJsonWriter String(string s) => Raw(JsonSerializer.Serialize(s));

    /// <summary>Whole numbers without a fraction, others in their shortest round-trip form.</summary>
    public SwiftJsonWriter Number(double d) =>
        Raw(d == Math.Floor(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString("R", CultureInfo.InvariantCulture));

    public SwiftJsonWriter Node(JsonNode node) => Raw(node.ToJsonString());

    public byte[] ToUtf8() => Encoding.UTF8.GetBytes(text.ToString());
}
