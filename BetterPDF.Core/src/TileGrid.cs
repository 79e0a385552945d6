/*
 * Cuts the visible part of one page into grid cells of span = tilePx / scale page units, and pairs
 * each cell's page-unit rectangle with a key made from page, quantized scale, column and row.
 * Because of Quantize, scales that round to the same hundredth share keys.
 */
using System.Collections.Generic;

namespace BetterPDF.Core;

public static class TileGrid
{
    /// <summary>Stable cache key component. Reactive content scales change on every resize tick; quantizing keeps cache hit rate high.</summary>
    public static int Quantize(double scale) => (int)System.Math.Round(scale * 100.0, System.MidpointRounding.AwayFromZero);

    public readonly record struct Tile(TileKey Key, Rect Rect);

    /// <summary>Pixel-space tiles intersecting <paramref name="covering"/>, keyed on a fixed page-unit grid so pan only adds/removes edge tiles.</summary>
    // The grid is fixed in PAGE units (tilePx / scale pt apart), never re-anchored on the visible
    // region: anchoring would re-key every tile on each pan tick, defeating the persistent cache and
    // re-rasterizing the whole viewport per page. Edge tiles beyond the page bounds are culled.
    public static List<Tile> Tiles(int page, Size pageSize, Rect covering, double scale, int tilePx)
    {
        var visible = covering.Intersection(Rect.FromSize(pageSize));
        var tiles = new List<Tile>();
        // Returns empty when the covering area misses the page, or when scale or tile size is not
        // positive, which also keeps span finite.
        if (visible.IsNull || visible.Width <= 0 || visible.Height <= 0 || scale <= 0 || tilePx <= 0) return tiles;
        var quantized = Quantize(scale);
        var span = tilePx / scale;
        var firstX = (int)System.Math.Floor(visible.MinX / span);
        // With tilePx 256 and scale 2, span is 128, and visible x from 100 to 300 gives columns 0
        // to 2.
        var lastX = System.Math.Max(firstX, (int)System.Math.Ceiling(visible.MaxX / span) - 1);
        var firstY = (int)System.Math.Floor(visible.MinY / span);
        var lastY = System.Math.Max(firstY, (int)System.Math.Ceiling(visible.MaxY / span) - 1);
        for (var y = firstY; y <= lastY; y++)
        for (var x = firstX; x <= lastX; x++)
        {
            var left = x * span;
            var top = y * span;
            // Edge cells are clipped to the page: on a page 300 wide, column 2 starts at 256 and
            // keeps width 44.
            var width = System.Math.Min(span, pageSize.Width - left);
            var height = System.Math.Min(span, pageSize.Height - top);
            if (width <= 0 || height <= 0) continue;
            tiles.Add(new Tile(new TileKey(page, quantized, x, y), new Rect(left, top, width, height)));
        }
        return tiles;
    }
}
