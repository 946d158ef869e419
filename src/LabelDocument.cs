namespace AlreVex;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// A DrariRo label that PDFium can draw.
/// </summary>
/// <remarks>Owns PDFium's handles: dispose it when done.</remarks>
public sealed class LabelDocument : IDisposable
{
    /// <summary>The clear space below the logo strip, in points.</summary>
    const double StripBottom = 8;

    /// <summary>The height of the logo strip, in points.</summary>
    const double StripHeight = 28;

    /// <summary>Grey levels below this become black dots; the rest is paper.</summary>
    const double Threshold = 160;

    /// <summary>Whether PDFium has been initialised.</summary>
    static bool started;

    readonly bool addLogo;

    public int PageCount { get; }

    public LabelDocument(byte[] pdf, bool addLogo = true)
    {
        this.addLogo = addLogo;
        // Gate is static, so every PDFium call from every document runs one at a time. The library
        // is also initialised only once.
        lock (Gate)
        {
            if (!started)
            {
                Pdfium.FPDF_InitLibrary();
                started = true;
            }
            // Pinned before loading so the address PDFium holds stays valid. It is freed only in
            // Dispose.
            data = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            doc = Pdfium.FPDF_LoadMemDocument64(data.AddrOfPinnedObject(), (nuint)pdf.Length, nint.Zero);
            // A failed load gives a zero handle, which is treated as zero pages.
            PageCount = doc == IntPtr.Zero ? 0 : Pdfium.FPDF_GetPageCount(doc);
        }
        if (PageCount <= 0)
        {
            // The caller never receives this object, so the pin and any handle are released here
            // before throwing.
            Dispose();
            throw new AppError("The label file could not be read.");
        }
    }

    /// <summary>
    /// The paper a page is sized for, if PDFium can measure it.
    /// </summary>
    public Paper? PaperOf(int index)
    {
        lock (Gate)
        {
            var page = Pdfium.FPDF_LoadPage(doc, index);
            // Gives null instead of throwing when the page cannot be loaded.
            if (page == IntPtr.Zero) return null;
            try
            {
                return Papers.Of(Pdfium.FPDF_GetPageWidthF(page), Pdfium.FPDF_GetPageHeightF(page));
            }
            finally
            {
                Pdfium.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>Pays PDFium's first-render cost up front, on a blank 4 × 6 page.</summary>
    public static void WarmUp()
    {
        // Any failure is ignored, since this only warms up. A blank 288 × 432 page passes HasRoom,
        // so the logo path is warmed too.
        try
        {
            using var document = new LabelDocument(MiniPdf.Page(288, 432, ""), addLogo: true);
            document.Render(0, PageArea.Full(203));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The label, fitted to the page area and rasterised at the printer's resolution.
    /// </summary>
    public Dots Render(int index, PageArea area)
    {
        lock (Gate)
        {
            var page = Pdfium.FPDF_LoadPage(doc, index);
            if (page == IntPtr.Zero)
                throw new AppError("The label could not be prepared for printing.");
            try
            {
                double w = Pdfium.FPDF_GetPageWidthF(page);
                double h = Pdfium.FPDF_GetPageHeightF(page);
                if (w <= 0 || h <= 0)
                    throw new AppError("The label could not be prepared for printing.");

                // Never enlarged; shrunk to fit if larger, and centred on the paper.
                var scale = Math.Min(1, Math.Min(area.PaperWidth / area.DpiX * 72 / w, area.PaperHeight / area.DpiY * 72 / h));
                // For example, a 288 × 432 point label on a 4 × 6 page at 203 dpi has scale 1 and
                // gives 812 × 1218 dots.
                var pw = (int)Math.Round(w * scale * area.DpiX / 72);
                var ph = (int)Math.Round(h * scale * area.DpiY / 72);
                // Centred on the paper, then moved into the printable area's coordinates by
                // subtracting its offset.
                var x = (area.PaperWidth - pw) / 2 - area.OffsetX;
                var y = (area.PaperHeight - ph) / 2 - area.OffsetY;

                // The buffer covers only the printable area. It starts white, so anything left
                // unpainted prints as paper.
                var grey = new byte[area.Width * area.Height];
                Array.Fill(grey, (byte)255);

                Draw(page, grey, area.Width, area.Height, x, y, pw, ph, Pdfium.Crisp);

                // The room check uses the source page, not this buffer.
                if (addLogo && HasRoom(page, w, h))
                    DrawLogo(grey, area, x, y, pw, ph, w, h);

                var black = new bool[grey.Length];
                // Grey 159 becomes a black dot, 160 stays paper.
                for (var i = 0; i < grey.Length; i++)
                    black[i] = grey[i] < Threshold;
                return new(area.Width, area.Height, black);
            }
            finally
            {
                Pdfium.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>Whether the logo can run along the bottom of a 4 × 6 label without covering anything.</summary>
    static bool HasRoom(nint page, double w, double h)
    {
        // Only pages within 12 points of 288 × 432 on each axis, meaning portrait 4 × 6. Landscape
        // pages are excluded.
        if (Math.Abs(w - 288) > 12 || Math.Abs(h - 432) > 12) return false;

        if (Pdfium.FPDFPage_GetRotation(page) != 0 || Pdfium.FPDFPage_GetAnnotCount(page) != 0) return false;

        // At three pixels to the point, the strip the logo would take must be near-white throughout.
        var pixels = (int)(w * 3);
        // For example, a 288 × 432 page becomes 864 × 1296 pixels, about 1.1 MB.
        var rows = (int)(h * 3);
        var grey = new byte[pixels * rows];
        Array.Fill(grey, (byte)255);
        Draw(page, grey, pixels, rows, 0, 0, pixels, rows, Pdfium.Annotations);
        // The strip runs from 36 points above the bottom edge to 8 points above it. On a 1296-row
        // page that is rows 1188 to 1271.
        var top = rows - (int)Math.Ceiling((StripBottom + StripHeight) * 3);
        var bottom = rows - (int)(StripBottom * 3);
        // Any byte from 0 to 250 counts as ink. Only 251 to 255 count as white.
        return grey.AsSpan(top * pixels, (bottom - top) * pixels).IndexOfAnyInRange((byte)0, (byte)250) < 0;
    }

    /// <summary>Draws the logo over the rendered label, in the same place and scale.</summary>
    static void DrawLogo(byte[] grey, PageArea area, int x, int y, int pw, int ph, double w, double h)
    {
        // The logo is a one-page PDF the same size as the label, so drawing it with the label's x,
        // y and size puts it in the matching place.
        var logo = MiniPdf.Page(w, h, MiniPdf.Lockup(w / 2, 22, 13));

        var handle = GCHandle.Alloc(logo, GCHandleType.Pinned);
        var logoDoc = IntPtr.Zero;
        var logoPage = IntPtr.Zero;
        try
        {
            logoDoc = Pdfium.FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)logo.Length, nint.Zero);
            if (logoDoc != IntPtr.Zero) logoPage = Pdfium.FPDF_LoadPage(logoDoc, 0);
            // Drawn into the same buffer without clearing it, so the logo goes on top of the
            // label. If the logo fails to load, it is skipped without an error.
            if (logoPage != IntPtr.Zero) Draw(logoPage, grey, area.Width, area.Height, x, y, pw, ph, 0);
        }
        finally
        {
            if (logoPage != IntPtr.Zero) Pdfium.FPDF_ClosePage(logoPage);
            if (logoDoc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(logoDoc);
            // Freed only after the logo document is closed.
            handle.Free();
        }
    }

    /// <summary>Renders a page into an 8-bit grey buffer.</summary>
    static void Draw(IntPtr page, byte[] grey, int width, int height, int x, int y, int w, int h, int flags)
    {
        // The bitmap wraps the caller's array. The array stays pinned until the bitmap is
        // destroyed.
        var pin = GCHandle.Alloc(grey, GCHandleType.Pinned);
        try
        {
            // Stride equals width: one byte per pixel and no row padding.
            var bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, Pdfium.Grey, pin.AddrOfPinnedObject(), width);
            if (bitmap == IntPtr.Zero)
                throw new AppError("The label could not be prepared for printing.");
            try
            {
                Pdfium.FPDF_RenderPageBitmap(bitmap, page, x, y, w, h, 0, flags);
            }
            finally
            {
                // Destroying a bitmap built on an external buffer leaves the array alone, so the
                // caller keeps the rendered pixels.
                Pdfium.FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>Pinned for the file's whole life: PDFium may read pages from it lazily.</summary>
    GCHandle data;

    /// <summary>PDFium's handle to the loaded document.</summary>
    IntPtr doc;

    /// <summary>
    /// Static, so one lock covers every document and the one-time initialisation.
    /// </summary>
    static readonly object Gate = new();

    public void Dispose()
    {
        // Can run more than once: the handle is zeroed and the pin is checked.
        lock (Gate)
        {
            // The document is closed before the pin is freed, because PDFium may still be reading
            // those bytes.
            if (doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(doc);
            doc = IntPtr.Zero;
            if (data.IsAllocated) data.Free();
        }
    }

    /// <summary>PDFium's C API.</summary>
    static class Pdfium
    {
        /// <summary>
        /// Each declaration must match PDFium's exported C signature. Lib names the native library
        /// to load.
        /// </summary>
        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        [DllImport(Lib)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, nint password);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint doc);
        [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint doc);
        [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int index);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
        [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint page);
        [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
        [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint page);
        [DllImport(Lib)] public static extern int FPDFPage_GetAnnotCount(nint page);
        [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint scan, int stride);
        [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);
        [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);

        /// <remarks>The 8-bit grey bitmap format.</remarks>
        public const int Grey = 1;
        /// <summary>
        /// Annotations and Crisp are flag sets for FPDF_RenderPageBitmap.
        /// </summary>
        public const int Annotations = 1;
        public const int Crisp = 30721;
        const string Lib = "pdfium";
    }
}
