/*
 * Builds the text that asks the image model for six signatures of a name, and the file name a
 * generated sheet is stored under. Prompt cleans and shortens the name, then places it in a fixed
 * description of a 3 by 2 grid, which matches the default columns and rows of SignatureGrid.Find.
 * KeptName hashes the prompt version, the model, the round and the name, so each combination gets
 * its own name.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BetterPDF.Core;

// The prompt for the signature generator, the name a generated sheet is kept under, and the
// bundled example labels.
public static class SignatureAi
{
    public const string Model = "gemini-3.1-flash-lite-image";
    public const string Signus = "https://signus.ai/ai-signature-generator/";

    // Added to the hash, below, so a sheet kept for an older prompt is not served for a new one.
    public const int PromptVersion = 1;

    public static string Prompt(string name, int round)
    {
        // Quotes, backslashes and line breaks become spaces, so the name cannot break out of
        // its quotes or reach the generator as a line break.
        var cleaned = new string(name.Select(ch => "\"\n\r\t\\".Contains(ch) ? ' ' : ch).ToArray());
        // The name is cut to 60 text elements and its outer spaces are trimmed, so quotes replaced
        // at either end disappear.
        var safe = new StringInfoPrefix(cleaned, 60).Value.Trim(' ');
        var p = $"Six different real handwritten signatures of the name \"{safe}\", each signed with a black ink pen, on one sheet of plain pure white paper, laid out as a tidy grid of 3 columns and 2 rows with wide empty white gaps between them; each signature stays wholly inside its own cell and never touches another. No printed text, no labels, no numbers, no lines, no grid lines or dividing lines of any kind, no borders, no shadows. Write only the name itself in every cell, never any other word. Top row, left to right: 1) a hurried scrawl: a big fast first capital, then an illegible scribble of joined zigzags, ending in a long flick; 2) formal and polished: legible joined cursive, slight right slant, a firm underline; 3) quick, tidy, practical ballpoint handwriting, compact, a short straight stroke under it. Bottom row, left to right: 4) tall narrow elegant letters with a long horizontal stroke; 5) flamboyant, big loops and flourishes; 6) bold, large and fast, oversized first capital, a sweeping rising underline.";
        // Round 0 gives the base prompt; any later round appends a variation request numbered one
        // higher, so round 1 asks for Variation 2.
        return round > 0 ? p + $" Variation {round + 1}: make every one clearly different from the most ordinary way to write it." : p;
    }

    /// <summary>
    /// The first n text elements of s, so truncating never splits a surrogate pair or a
    /// combining sequence.
    /// </summary>
    private readonly struct StringInfoPrefix(string s, int n)
    {
        public string Value
        {
            get
            {
                var iter = StringInfo.GetTextElementEnumerator(s);
                var prefix = new StringBuilder();
                // Stops after n elements or at the end of s, whichever comes first; the prefix is
                // built again each time Value is read.
                for (var i = 0; i < n && iter.MoveNext(); i++) prefix.Append(iter.GetTextElement());
                return prefix.ToString();
            }
        }
    }

    // What the saved sheet is called: a hash of the prompt version, the model, the round and
    // the name.
    public static string KeptName(string name, int round)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes($"{PromptVersion}\n{Model}\n{round}\n{name}"));
        // Only the first 12 of the 32 hash bytes are kept, which gives 24 lower-case hex
        // characters before the suffix.
        return Convert.ToHexStringLower(key[..12]) + ".img";
    }

    // The bundled example labels.
    public static readonly string[] Labels = ["Doctor", "Lawyer", "Engineer", "Architect", "Artist", "CEO"];
}
