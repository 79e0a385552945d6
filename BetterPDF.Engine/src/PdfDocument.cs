/*
 * Wraps a PDFium document handle in a disposable object that opens from a path or from a pinned
 * byte array, measures every page, renders pages into BGRA buffers, extracts text and text
 * rectangles, and deletes, imports, reorders and rotates pages. Every native call runs inside the
 * process-wide Pdfium.Gate lock, and the static factories call Pdfium.Start before the first load.
 * After each edit, Measure re-reads PageCount and PageSizes so callers see the new layout. Page
 * and text-page handles are loaded per call and closed before it returns.
 */
using System.Runtime.InteropServices;
using BetterPDF.Core;

namespace BetterPDF.Engine;

/// <summary>
/// All PDFium calls go through one process lock: the library is not
/// reentrant.
/// </summary>
public static class Pdfium
{
	public static readonly System.Threading.Lock Gate = new();
	/// <summary>
	/// Read and written only under Gate, so two threads cannot both initialise the library.
	/// </summary>
	private static bool started;

	internal static void Start()
	{
		using var _ = Gate.EnterScope();
		if (started)
		{
			return;
		}

		// Only Version and RendererType are set; every pointer field stays zero.
		var config = new Native.LibraryConfig { Version = 2, RendererType = 0 };
		Native.FPDF_InitLibraryWithConfig(ref config);
		started = true;
	}
}

public sealed class PdfPasswordException : Exception
{
	public PdfPasswordException(string message) : base(message)
	{
	}
}

public sealed class PdfOpenException : Exception
{
	public PdfOpenException(string message) : base(message)
	{
	}
}

public sealed class PdfDocument : IDisposable
{
	private nint doc;
	/// <summary>
	/// Freed in Dispose, only after the document handle has been closed.
	/// </summary>
	private GCHandle? pinned;       // the buffer must outlive the doc
	public string? FilePath { get; }

	private PdfDocument(nint doc, string? path, GCHandle? pin)
	{
		this.doc = doc;
		FilePath = path;
		pinned = pin;
		// Measuring here means PageCount and PageSizes are valid before the constructor returns;
		// the factories call it while holding Gate.
		Measure();
	}

	/// <summary>
	/// The caller must hold Gate. Builds a fresh array each time, and any page whose size PDFium
	/// cannot report gets 612 by 792 points.
	/// </summary>
	private void Measure()
	{
		PageCount = Native.FPDF_GetPageCount(doc);
		var sizes = new Size[PageCount];
		for (var i = 0; i < PageCount; i++)
		{
			sizes[i] = Native.FPDF_GetPageSizeByIndexF(doc, i, out var s) != 0
				? new Size(s.Width, s.Height)
				: new Size(612, 792);           // fall back to US Letter
		}
		PageSizes = sizes;
	}

	/// <summary>A document with no pages, for importing into.</summary>
	public static PdfDocument CreateEmpty()
	{
		// Start takes Gate on its own, so it is called before this method enters the lock.
		Pdfium.Start();
		using (Pdfium.Gate.EnterScope())
		{
			return new PdfDocument(Native.FPDF_CreateNewDocument(), null, null);
		}
	}

	/// <summary>Remove pages; the rest renumber down.</summary>
	public void DeletePages(IEnumerable<int> pages)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			// Example: [1, 3, 3, 9] on a 5-page document deletes page 3 and then page 1; 9 is out
			// of range and the second 3 is a duplicate. Deleting 3 first leaves index 1 pointing
			// at the same page.
			foreach (var p in pages.Distinct().Where(p => p >= 0 && p < PageCount)
				.OrderDescending())                  // back to front, indices stay true
			{
				Native.FPDFPage_Delete(doc, p);
			}
			Measure();
		}
	}

	/// <summary>
	/// Splice pages from `from` (null for all) to `at`.
	/// </summary>
	public unsafe bool ImportPages(PdfDocument from, IReadOnlyList<int>? pages, int at)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			ObjectDisposedException.ThrowIf(from.doc == 0, from);

			// A null list means every page of from, in order. An empty list returns true without
			// touching either document.
			var indices = (pages ?? Enumerable.Range(0, from.PageCount).ToList()).ToArray();
			if (indices.Length == 0)
			{
				return true;
			}
			bool ok;
			fixed (int* p = indices)
			{
				// A single Gate scope covers both documents, because the lock is process-wide.
				// `at` is clamped to 0..PageCount, so -2 inserts at the front and 99 appends at
				// the end of a 5-page document.
				ok = Native.FPDF_ImportPagesByIndex(doc, from.doc, p, new CULong((nuint)indices.Length),
					Math.Clamp(at, 0, PageCount)) != 0;
			}
			Measure();
			return ok;
		}
	}

	/// <summary>Put the pages in `order`, a permutation of all of them.</summary>
	public unsafe bool Reorder(IReadOnlyList<int> order)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			// A list of the right length that contains repeats is rejected here, before any page
			// moves.
			if (order.Count != PageCount || order.Distinct().Count() != PageCount)
			{
				return false;
			}
			var o = order.ToArray();
			bool ok;
			fixed (int* p = o)
			{
				// Moving every page to index 0 in the listed order produces exactly that order;
				// for example, [2, 0, 1] puts the old page 2 first.
				ok = Native.FPDF_MovePages(doc, p, new CULong((nuint)o.Length), 0) != 0;
			}
			Measure();
			return ok;
		}
	}

	/// <summary>Rotate in 90 degree steps.</summary>
	public void Rotate(IEnumerable<int> pages, int quarters)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			foreach (var p in pages.Distinct().Where(p => p >= 0 && p < PageCount))
			{
				var page = Native.FPDF_LoadPage(doc, p);
				if (page != 0)
				{
					var current = Native.FPDFPage_GetRotation(page);
					// The double modulo keeps the result in 0..3 even when quarters is negative:
					// current 1 with quarters -3 gives -2 % 4 = -2, plus 4 is 2, and 2 % 4 is 2.
					Native.FPDFPage_SetRotation(page, ((current + quarters) % 4 + 4) % 4);
					Native.FPDF_ClosePage(page);
				}
			}
			Measure();
		}
	}

	/// <summary>A full copy of the document as it stands, edits included.</summary>
	public unsafe byte[] Save()
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			saving = new MemoryStream();
			try
			{
				var write = new Native.FileWrite { Version = 1, WriteBlock = &WriteBlock };
				if (Native.FPDF_SaveAsCopy(doc, &write, Native.SaveNoIncremental) == 0)
				{
					throw new IOException("PDFium could not save the document.");
				}
				return saving.ToArray();
			}
			finally
			{
				saving = null;
			}
		}
	}

	/// <summary>
	/// The file's permanent identifier from its trailer, or null when it has none.
	/// </summary>
	public unsafe byte[]? FileIdentifier()
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			// The length PDFium reports counts a NUL terminator after the bytes.
			var length = Native.FPDF_GetFileIdentifier(doc, 0, null, 0);
			if (length <= 1)
			{
				return null;
			}
			var buffer = new byte[length];
			fixed (byte* b = buffer)
			{
				Native.FPDF_GetFileIdentifier(doc, 0, b, length);
			}
			return buffer[..^1];
		}
	}

	// PDFium calls this from whichever thread is saving; we are inside a
	// lock scope on that thread, so a single static sink is safe.
	[UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
	private static unsafe int WriteBlock(Native.FileWrite* self, byte* data, CULong size)
	{
		// A null sink means no save is in progress, and returning 0 tells PDFium the write failed.
		if (saving == null)
		{
			return 0;
		}
		// The checked conversion throws OverflowException, rather than truncating, if a block
		// length exceeds int.MaxValue.
		saving.Write(new ReadOnlySpan<byte>(data, checked((int)size.Value)));
		return 1;
	}

	/// <summary>
	/// One sink shared by all instances; it collects the bytes PDFium writes.
	/// </summary>
	private static MemoryStream? saving;

	public static PdfDocument Open(string path, string? password = null)
	{
		Pdfium.Start();
		using (Pdfium.Gate.EnterScope())
		{
			var doc = Native.FPDF_LoadDocument(path, password);
			if (doc == 0)
			{
				throw Error(Native.FPDF_GetLastError(), path);
			}
			return new PdfDocument(doc, path, null);
		}
	}

	public static PdfDocument Open(byte[] bytes, string? password = null)
	{
		Pdfium.Start();
		// PDFium reads the buffer for the life of the document: pin it.
		var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
		using (Pdfium.Gate.EnterScope())
		{
			var doc = Native.FPDF_LoadMemDocument64(
				pin.AddrOfPinnedObject(), (nuint)bytes.Length, password);
			if (doc == 0)
			{
				// The error is read before the pin is freed, so nothing runs between the failed
				// load and the read.
				var error = Native.FPDF_GetLastError();
				pin.Free();
				throw Error(error, null);
			}
			return new PdfDocument(doc, null, pin);
		}
	}

	/// <summary>
	/// Only the password code gets its own exception. Other failures report the numeric code and
	/// only the file name, not the full path.
	/// </summary>
	private static Exception Error(uint code, string? path) => code switch
	{
		Native.ErrPassword => new PdfPasswordException("This PDF needs its passphrase."),
		_ => new PdfOpenException($"PDFium could not open {(path == null ? "the file" : Path.GetFileName(path))} (error {code}).")
	};

	/// <summary>
	/// Paint one page at `scale` pixels per point with point (x, y) at the
	/// bitmap's top-left corner.
	/// </summary>
	public void Render(int page, double x, double y, double scale,
		int width, int height, nint buffer, int stride)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			var bitmap = Native.FPDFBitmap_CreateEx(
				width, height, Native.BitmapBGRA, buffer, stride);
			var p = Native.FPDF_LoadPage(doc, page);
			try
			{
				// Painting opaque white first means transparent page areas, and a page that fails
				// to load, come out white instead of showing whatever the buffer held before.
				Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
				if (p == 0)
				{
					return;
				}
				// Device = point * scale - (x, y) * scale.
				var matrix = new Native.FsMatrix
				{
					A = (float)scale, D = (float)scale,
					E = (float)(-x * scale), F = (float)(-y * scale),
				};
				// The clip covers the whole bitmap in pixels, so nothing outside the buffer is
				// drawn.
				var clip = new Native.FsRectF
				{
					Left = 0, Top = 0, Right = width, Bottom = height,
				};
				Native.FPDF_RenderPageBitmapWithMatrix(
					bitmap, p, ref matrix, ref clip,
					Native.RenderAnnot | Native.RenderLcdText);
			}
			finally
			{
				if (p != 0)
				{
					Native.FPDF_ClosePage(p);
				}
				Native.FPDFBitmap_Destroy(bitmap);
			}
		}
	}

	public byte[] Render(int page, double x, double y, double scale,
		int width, int height)
	{
		// Rows are packed with no padding, so the stride is width * 4; a 200 by 100 render takes
		// 80,000 bytes.
		var pixels = new byte[width * height * 4];
		var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
		try
		{
			Render(page, x, y, scale, width, height, pin.AddrOfPinnedObject(), width * 4);
			return pixels;
		}
		finally
		{
			pin.Free();
		}
	}

	public unsafe string PageText(int page)
	{
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			var p = Native.FPDF_LoadPage(doc, page);
			if (p == 0)
			{
				return "";
			}
			var text = Native.FPDFText_LoadPage(p);
			try
			{
				if (text == 0)
				{
					return "";
				}
				var n = Native.FPDFText_CountChars(text);
				if (n <= 0)
				{
					return "";
				}
				// n characters plus a terminator. Keeping written - 1 units drops the terminator,
				// and Math.Max turns a result of 0 into an empty string.
				var buffer = new ushort[n + 1];
				int written;
				fixed (ushort* b = buffer)
				{
					written = Native.FPDFText_GetText(text, 0, n, b);
				}
				return new string(MemoryMarshal.Cast<ushort, char>(
					buffer.AsSpan(0, Math.Max(0, written - 1))));
			}
			finally
			{
				if (text != 0)
				{
					Native.FPDFText_ClosePage(text);
				}
				Native.FPDF_ClosePage(p);
			}
		}
	}

	/// <summary>
	/// Characters [start, start + count) as shown-space rectangles: the
	/// page's rotation is applied, since PDFium reports in the unrotated
	/// page's own space.
	/// </summary>
	public List<BetterPDF.Core.Rect> TextRects(int page, int start, int count)
	{
		var rects = new List<BetterPDF.Core.Rect>();
		using (Pdfium.Gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(doc == 0, this);
			var p = Native.FPDF_LoadPage(doc, page);
			if (p == 0)
			{
				return rects;
			}
			var text = Native.FPDFText_LoadPage(p);
			try
			{
				if (text == 0)
				{
					return rects;
				}
				// Rotation and bounding box are read once and applied to every rectangle in the
				// range.
				var rotation = Native.FPDFPage_GetRotation(p);
				Native.FPDF_GetPageBoundingBox(p, out var box);
				var rectCount = Native.FPDFText_CountRects(text, start, count);
				for (var i = 0; i < rectCount; i++)
				{
					if (Native.FPDFText_GetRect(text, i,
						out var l, out var t, out var r, out var b) != 0)
					{
						// GetRect reports left, top, right and bottom in unrotated page space,
						// where top is greater than bottom.
						rects.Add(ToShown(rotation, box, l, t, r, b));
					}
				}
			}
			finally
			{
				if (text != 0)
				{
					Native.FPDFText_ClosePage(text);
				}
				Native.FPDF_ClosePage(p);
			}
		}
		return rects;
	}

	/// <summary>
	/// An unrotated-space rectangle, both corners mapped through the
	/// page's rotation into the space it is shown in.
	/// </summary>
	internal static BetterPDF.Core.Rect ToShown(int rotation,
		Native.FsRectF box, double l, double t, double r, double b)
	{
		// Both corners are mapped, then the minimum is taken and the difference made absolute, so
		// the result has a non-negative width and height whichever way the rotation flips the
		// axes.
		var first = Corner(l, t);
		var second = Corner(r, b);
		return new BetterPDF.Core.Rect(
			Math.Min(first.X, second.X), Math.Min(first.Y, second.Y),
			Math.Abs(second.X - first.X), Math.Abs(second.Y - first.Y));

		(double X, double Y) Corner(double x, double y)
		{
			// With box 0, 0, 612, 792 and corner (72, 720), rotation 0 gives (72, 72), measured
			// down from the top, and rotation 1 gives (720, 72).
			return rotation switch
			{
				1 => (y - box.Bottom, x - box.Left),
				2 => (box.Right - x, y - box.Bottom),
				3 => (box.Top - y, box.Right - x),
				_ => (x - box.Left, box.Top - y),
			};
		}
	}

	public void Dispose()
	{
		// A second Dispose finds doc at 0 and pinned null and does nothing. The pin is released
		// only after the document is closed, because PDFium reads the buffer until then.
		using (Pdfium.Gate.EnterScope())
		{
			if (doc != 0)
			{
				Native.FPDF_CloseDocument(doc);
				doc = 0;
			}
		}
		if (pinned is { IsAllocated: true } pin)
		{
			pin.Free();
			pinned = null;
		}
	}

	/// <summary>
	/// Measure sets this again after every edit.
	/// </summary>
	public int PageCount { get; private set; }

	/// <summary>
	/// Page sizes in points, by page index; the list is empty until Measure runs.
	/// </summary>
	public IReadOnlyList<Size> PageSizes { get; private set; } = [];
}
