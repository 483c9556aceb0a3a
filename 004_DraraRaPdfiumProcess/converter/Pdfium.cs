using System.Runtime.InteropServices;

namespace DraraRa.Pdfium.Converter;

/// <summary>
/// The PDFium calls the converter needs (fpdfview.h, fpdf_text.h). FPDF_DWORD and the error code
/// are C "unsigned long", hence nuint.
/// </summary>
internal static unsafe class Pdfium
{
    /// <summary>
    /// The runtime resolves this to the platform's library file, for example pdfium.dll or
    /// libpdfium.so.
    /// </summary>
    private const string Lib = "pdfium";

    /// <summary>
    /// Render flag that includes annotations in the bitmap.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;

    /// <summary>
    /// Must run before any other PDFium call.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    /// <summary>
    /// The path is marshalled as UTF-8; null is passed for documents without a password.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    /// <summary>
    /// Meaningful only right after a failed call, such as FPDF_LoadDocument returning zero.
    /// </summary>
    [DllImport(Lib)] public static extern nuint FPDF_GetLastError();
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// alpha 0 gives a 4-bytes-per-pixel BGRx bitmap without alpha, the layout Png.Write reads.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    /// <summary>
    /// color is 0xAARRGGBB.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, nuint color);
    [DllImport(Lib)] public static extern byte* FPDFBitmap_GetBuffer(IntPtr bitmap);
    /// <summary>
    /// The stride may exceed width * 4, so rows must be addressed by stride.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Lib)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(IntPtr textPage);
    [DllImport(Lib)] public static extern int FPDFText_CountChars(IntPtr textPage);
    /// <summary>
    /// The result needs count + 1 UTF-16 units for the terminator; the return value counts that
    /// terminator.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_GetText(IntPtr textPage, int startIndex, int count, ushort* result);
}
