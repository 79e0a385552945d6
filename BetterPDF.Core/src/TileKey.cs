/*
 * The cache key of one rendered tile: page, quantized scale, column and row. A page's whole-page
 * preview has its own key, told apart by a scale no tile can have.
 */
namespace BetterPDF.Core;

public readonly record struct TileKey(int Page, int Q, int Column, int Row)
{
    /// <summary>The key of a page's whole-page preview.</summary>
    public static TileKey Preview(int page) => new(page, -1, 0, 0);

    public bool IsPreview => Q == -1;
}
