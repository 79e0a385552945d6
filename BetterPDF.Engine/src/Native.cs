/*
 * Declares the PDFium entry points the engine calls, as source-generated LibraryImport stubs
 * against the native library named pdfium, plus the structs and constants they exchange. Document,
 * page, text-page and bitmap handles are plain nint values; this class tracks no ownership, and
 * PdfDocument opens and closes each one itself. FPDF_InitLibraryWithConfig has to run before any
 * other call, which Pdfium.Start arranges. The structs are laid out sequentially, so their field
 * order must match the native structs.
 */
using System.Runtime.InteropServices;

namespace BetterPDF.Engine;

/// <summary>
/// Bindings to PDFium: opaque doc and page handles and the
/// FPDF_InitLibraryWithConfig startup.
/// </summary>
internal static partial class Native
{
	/// <summary>
	/// The runtime resolves this base name with its usual native library probing, for example
	/// pdfium.dll on Windows or libpdfium.so on Linux.
	/// </summary>
	private const string Lib = "pdfium";

	/// <summary>
	/// PdfDocument reads this right after a load returns a zero handle, while still inside the
	/// lock, so no other call can overwrite the code first.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial uint FPDF_GetLastError();

	[LibraryImport(Lib)]
	internal static partial void FPDF_CloseDocument(nint doc);

	[LibraryImport(Lib)]
	internal static partial int FPDF_GetPageCount(nint doc);

	/// <summary>
	/// Returns 0 when the page cannot be loaded, and callers check for that. Each non-zero handle
	/// is closed again with FPDF_ClosePage.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial nint FPDF_LoadPage(nint doc, int index);

	[LibraryImport(Lib)]
	internal static partial void FPDF_ClosePage(nint page);

	/// <summary>0..3 for 0/90/180/270 clockwise.</summary>
	[LibraryImport(Lib)]
	internal static partial int FPDFPage_GetRotation(nint page);

	/// <summary>4 is BGRA (B at the low address).</summary>
	internal const int BitmapBGRA = 4;
	/// <summary>
	/// Bit flags that are OR-ed into the flags argument of FPDF_RenderPageBitmapWithMatrix; Render
	/// passes RenderAnnot | RenderLcdText, which is 0x03.
	/// </summary>
	internal const int RenderAnnot = 0x01;
	internal const int RenderLcdText = 0x02;
	internal const int RenderNoNativeText = 0x04;

	/// <summary>
	/// With a non-zero buffer, the bitmap draws into caller memory of height * stride bytes, so
	/// that memory must stay at a fixed address until FPDFBitmap_Destroy; the byte-array Render
	/// overload pins it for this.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial nint FPDFBitmap_CreateEx(
		int width, int height, int format, nint buffer, int stride);

	/// <summary>
	/// The color is 0xAARRGGBB; Render passes 0xFFFFFFFF, which is opaque white.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial int FPDFBitmap_FillRect(
		nint bitmap, int left, int top, int width, int height, uint color);

	[LibraryImport(Lib)]
	internal static partial void FPDFBitmap_Destroy(nint bitmap);

	/// <summary>
	/// Start sets only Version and RendererType, so the pointer fields go to PDFium as zero.
	/// </summary>
	internal struct LibraryConfig
	{
		public int Version;
		public nint UserFontPaths;
		public nint Isolate;
		public uint V8EmbedderSlot;
		public nint Platform;
		public int RendererType;
	}

	/// <summary>
	/// Affine map in PDF order: x' = A*x + C*y + E and y' = B*x + D*y + F. Render uses only A and D
	/// for scale and E and F for the shift.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct FsMatrix
	{
		public float A, B, C, D, E, F;
	}

	/// <summary>
	/// As a page bounding box Top is above Bottom, since y grows upward; as a render clip it holds
	/// pixel edges.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct FsRectF
	{
		public float Left, Top, Right, Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FsSizeF
	{
		public float Width, Height;
	}

	[LibraryImport(Lib)]
	internal static partial void FPDF_InitLibraryWithConfig(ref LibraryConfig config);

	/// <summary>
	/// Both strings are marshalled as UTF-8, and a null password becomes a null pointer.
	/// </summary>
	[LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
	internal static partial nint FPDF_LoadDocument(string path, string password);

	/// <summary>
	/// PDFium reads from data for as long as the document is open, so Open(byte[]) pins the array
	/// and Dispose frees the pin only after the document is closed.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial nint FPDF_LoadMemDocument64(
		nint data, nuint size,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string password);

	/// <summary>
	/// PdfDocument.Error maps this code to PdfPasswordException; every other code becomes
	/// PdfOpenException.
	/// </summary>
	internal const uint ErrPassword = 4;

	/// <summary>
	/// Returns non-zero on success, with the size in points; Measure uses 612 by 792 when it
	/// returns zero.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial int FPDF_GetPageSizeByIndexF(
		nint doc, int index, out FsSizeF size);

	[LibraryImport(Lib)]
	internal static partial int FPDF_GetPageBoundingBox(
		nint page, out FsRectF rect);

	[LibraryImport(Lib)]
	internal static partial void FPDF_RenderPageBitmapWithMatrix(
		nint bitmap, nint page, ref FsMatrix matrix, ref FsRectF clip, int flags);

	[LibraryImport(Lib)]
	internal static partial nint FPDFText_LoadPage(nint page);

	[LibraryImport(Lib)]
	internal static partial void FPDFText_ClosePage(nint textPage);

	[LibraryImport(Lib)]
	internal static partial int FPDFText_CountChars(nint textPage);

	/// <summary>
	/// The return value counts the UTF-16 units written, terminator included, which is why PageText
	/// allocates n + 1 units and keeps written - 1.
	/// </summary>
	[LibraryImport(Lib)]
	internal static unsafe partial int FPDFText_GetText(
		nint textPage, int start, int count, ushort* result);

	[LibraryImport(Lib)]
	internal static partial int FPDFText_CountRects(nint textPage, int start, int count);

	/// <summary>
	/// The index runs over 0 up to the count last returned by FPDFText_CountRects for the same text
	/// page, which is how TextRects loops.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial int FPDFText_GetRect(
		nint textPage, int index, out double left, out double top,
		out double right, out double bottom);

	[LibraryImport(Lib)]
	internal static unsafe partial uint FPDF_GetFileIdentifier(
		nint doc, int idType, byte* buffer, uint length);

	/// <summary>Create a document with no pages, to import from another.</summary>
	[LibraryImport(Lib)]
	internal static partial nint FPDF_CreateNewDocument();

	/// <summary>Splice pages from one document into another.</summary>
	[LibraryImport(Lib)]
	internal static unsafe partial int FPDF_ImportPagesByIndex(
		nint dest, nint src, int* indices, CULong length, int index);

	/// <summary>Move the given pages, in that order, to destIndex.</summary>
	[LibraryImport(Lib)]
	internal static unsafe partial int FPDF_MovePages(
		nint doc, int* indices, CULong length, int destIndex);

	/// <summary>0..3 for 0/90/180/270 clockwise.</summary>
	[LibraryImport(Lib)]
	internal static partial void FPDFPage_SetRotation(nint page, int rotate);

	/// <summary>
	/// Later pages shift down by one, so DeletePages removes pages from the highest index down.
	/// </summary>
	[LibraryImport(Lib)]
	internal static partial void FPDFPage_Delete(nint doc, int index);

	/// <summary>Flag for FPDF_SaveAsCopy: write a full, not an incremental, copy.</summary>
	internal const uint SaveNoIncremental = 2;

	/// <summary>
	/// PDFium passes the address of this struct back to WriteBlock along with each chunk and its
	/// length; a return of zero makes the save fail.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct FileWrite
	{
		public int Version;
		public unsafe delegate* unmanaged[Cdecl]<FileWrite*, byte*, CULong, int> WriteBlock;
	}

	[LibraryImport(Lib)]
	internal static unsafe partial int FPDF_SaveAsCopy(
		nint doc, FileWrite* write, uint flags);
}
