using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlreVex;

/// <summary>A label is only sent when Windows says the page is 4x6 or A4.
/// Anything else is refused, because a "fitted" label is a silently
/// mis-sized carrier parcel. Every print is single-sided, one copy.</summary>
public sealed partial class WindowsPlatform : IPlatform
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string RunName = "DrariRo Print";

    public IReadOnlyList<string> Printers()
    {
        try
        {
            // Sorted so the list has a stable order between loads.
            return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Order().ToList();
        }
        catch (Exception)
        {
            // Can't list printers right now: show "none", not a crash.
            return [];
        }
    }

    /// <remarks>Reads and writes HKCU.</remarks>
    public bool OpensAtLogin
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only a Run value equal to this executable's exact command counts as on; a value
                // pointing at another path reads as off.
                if (run?.GetValue(RunName) as string != RunCommand)
                {
                    return false;
                }

                using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
                // A missing or empty approval value reads as on; a set low bit in its first byte
                // reads as off.
                return approved?.GetValue(RunName) is not byte[] state || state.Length == 0
                    || (state[0] & 1) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        set
        {
            // Unlike the getter, registry failures here reach the caller.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value)
            {
                run.SetValue(RunName, RunCommand);
            }
            else
            {
                run.DeleteValue(RunName, throwOnMissingValue: false);
            }

            // Windows keeps a separate switch in this key for Startup Apps;
            // deleting our value clears any earlier "off".
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
            approved?.DeleteValue(RunName, throwOnMissingValue: false);
        }
    }

    [DllImport("user32")]
    private static extern bool SystemParametersInfoW(uint action, uint param, out int value, uint change);

    public bool Animations
    {
        get
        {
            try
            {
                // If the call itself fails, animations are assumed on.
                return !SystemParametersInfoW(0x1042, 0, out var enabled, 0) || enabled != 0;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// The path is quoted because it may contain spaces.
    /// </summary>
    private static string RunCommand => "\"" + Environment.ProcessPath + "\" --background";

    /// <summary>The paper's size in hundredths of an inch.</summary>
    private static (int Width, int Height) Hundredths(Paper paper)
        => paper == Paper.A4 ? (827, 1169) : (400, 600);

    /// <summary>Walks the queue's real sizes; null when none is close enough.</summary>
    private static PaperSize? FindPaper(PrinterSettings settings, Paper paper)
    {
        var (width, height) = Hundredths(paper);
        // Each side may be off by up to 10 hundredths (0.1 inch), in portrait only. The smallest
        // summed difference wins, e.g. 402 x 598 scores 4.
        return settings.PaperSizes.Cast<PaperSize>()
            .Where(p => Math.Abs(p.Width - width) <= 10 && Math.Abs(p.Height - height) <= 10)
            .MinBy(p => Math.Abs(p.Width - width) + Math.Abs(p.Height - height));
    }

    public bool? ListsPaper(string printer, Paper paper)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            // Null means unknown: the name isn't valid, or the queue lists no sizes at all.
            return settings.IsValid && settings.PaperSizes.Count != 0
                ? FindPaper(settings, paper) is not null
                : null;
        }
        catch (Exception)
        {
        }

        // Gone or too busy to ask: the print attempt decides for real.
        return null;
    }

    public PrintResult Print(string printer, byte[] pdf, string title)
        => Print(printer, pdf, title, null);

    /// <summary>When saveTo is given, Windows writes the finished label to that
    /// file instead of sending it on, by the same drawing path.</summary>
    public static PrintResult Print(string printer, byte[] pdf, string title, string? saveTo)
    {
        var drawn = false;
        string? refused = null;
        try
        {
            using var label = new LabelDocument(pdf, addLogo: true);
            // The first page's size decides the paper for the whole job.
            var paper = label.PaperOf(0)
                ?? throw new AppError("This label isn't 4x6 or A4. " +
                    "Use Print Label in DrariRo.");
            var (width, height) = Hundredths(paper);
            using var document = new PrintDocument
            {
                DocumentName = title,
                // No preview window, ever, regardless of user settings.
                PrintController = new StandardPrintController(),
            };
            document.PrinterSettings.PrinterName = printer;
            if (!document.PrinterSettings.IsValid)
            {
                return new PrintResult(PrintStatus.Failed, "The printer can't be found.");
            }

            document.PrinterSettings.Copies = 1;
            document.PrinterSettings.Duplex = Duplex.Simplex;
            if (saveTo is not null)
            {
                document.PrinterSettings.PrintToFile = true;
                document.PrinterSettings.PrintFileName = saveTo;
            }

            // When the queue lists no close size, the exact size is requested by name. The page
            // check below still decides whether printing goes ahead.
            document.DefaultPageSettings.PaperSize = FindPaper(document.PrinterSettings, paper)
                ?? new PaperSize("DrariRo " + Papers.Name(paper), width, height);
            document.DefaultPageSettings.Landscape = false;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            var page = 0;
            document.PrintPage += (_, e) =>
            {
                var hdc = e.Graphics!.GetHdc();
                PageArea area;
                Dots dots;
                try
                {
                    area = Gdi.Area(hdc);
                    // Never a copy "fitted" to whatever the page turns out to hold.
                    if (saveTo is null && !area.Fits(paper))
                    {
                        refused = $"The printer didn't accept {Papers.Name(paper)} paper. Set its paper size " +
                            $"to {Papers.Name(paper)}, then print a test label.";
                        // Cancelling before drawing leaves drawn false on the first page, so the
                        // result is Failed with this message.
                        e.Cancel = true;
                        return;
                    }

                    dots = label.Render(page, area);
                    drawn = true;
                    Gdi.Draw(hdc, dots);
                }
                finally
                {
                    // The Graphics can't be used again until the handle is released, even after a
                    // refusal or a throw.
                    e.Graphics.ReleaseHdc(hdc);
                }

                e.HasMorePages = ++page < label.PageCount;
            };
            document.Print();
            // Drawn with no refusal means Sent. A later page refused after drawing means Unsure.
            // Nothing drawn means Failed.
            return drawn && refused is null ? new PrintResult(PrintStatus.Sent, "")
                : drawn ? new PrintResult(PrintStatus.Unsure, "Part of the label may have printed.")
                : new PrintResult(PrintStatus.Failed, refused ?? "The label wasn't sent to the printer.");
        }
        catch (Exception error)
        {
            // Once any page was drawn, part of the job may already be with the spooler, so the
            // result can't be Failed.
            if (drawn)
            {
                return new PrintResult(PrintStatus.Unsure, "Windows could not confirm that the label was sent.");
            }

            return new PrintResult(PrintStatus.Failed, error is AppError explanation
                ? explanation.Message
                : "Windows couldn't start printing. Check the printer.");
        }
    }

    private static partial class Gdi
    {
        [DllImport("gdi32")]
        private static extern int GetDeviceCaps(nint hdc, int index);

        [DllImport("gdi32")]
        private static extern unsafe int StretchDIBits(
            nint hdc, int x, int y, int w, int h, int sx, int sy, int sw, int sh,
            byte* bits, int* info, uint usage, uint rop);

        /// <remarks>Dots per inch, the physical page's size and offset, and
        /// the printable size, all read from the device.</remarks>
        public static PageArea Area(nint hdc)
            => new(GetDeviceCaps(hdc, 88), GetDeviceCaps(hdc, 90),
                GetDeviceCaps(hdc, 110), GetDeviceCaps(hdc, 111),
                GetDeviceCaps(hdc, 112), GetDeviceCaps(hdc, 113),
                GetDeviceCaps(hdc, 8), GetDeviceCaps(hdc, 10));

        /// <summary>Draws the dots at the printable area's origin, one dot per device dot, as a
        /// 1-bit top-down DIB whose set bits are black.</summary>
        public static unsafe void Draw(nint hdc, Dots dots)
        {
            // Rows of a DIB are padded to whole 32-bit words.
            var stride = (dots.Width + 31) / 32 * 4;
            var bits = new byte[stride * dots.Height];
            for (var y = 0; y < dots.Height; y++)
                for (var x = 0; x < dots.Width; x++)
                    if (dots.Black[y * dots.Width + x])
                        bits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
            // BITMAPINFOHEADER (a negative height is top-down; 1 plane, 1 bit), then the palette:
            // white for 0, black for 1.
            int[] info = [40, dots.Width, -dots.Height, 1 | 1 << 16, 0, bits.Length, 0, 0, 2, 2, 0xFFFFFF, 0];
            fixed (byte* b = bits)
            fixed (int* i = info)
            {
                if (StretchDIBits(hdc, 0, 0, dots.Width, dots.Height, 0, 0, dots.Width, dots.Height,
                        b, i, 0, 0x00CC0020) == 0)
                {
                    throw new InvalidOperationException("The printer didn't take the label.");
                }
            }
        }
    }

    /// <summary>Extra entropy for DPAPI; not a secret.</summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("nz.co.cyvilix.drariro.print");

    private static string TokenFile => Path.Combine(Settings.Folder, "connection.dat");

    /// <summary>DPAPI is tied to this copy of Windows and this user.</summary>
    public static byte[] Protect(string text)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Purpose, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Needs the same Purpose bytes and the same Windows user as Protect. Changing Purpose makes
    /// saved tokens unreadable, which LoadToken reports as no token.
    /// </summary>
    public static string Unprotect(byte[] data)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Purpose, DataProtectionScope.CurrentUser));

    /// <remarks>Returns null when nothing readable is saved: a missing or
    /// damaged file is treated as no token.</remarks>
    public string? LoadToken()
    {
        try
        {
            return Unprotect(File.ReadAllBytes(TokenFile));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void SaveToken(string token)
    {
        Directory.CreateDirectory(Settings.Folder);
        // Replaces any earlier token file.
        File.WriteAllBytes(TokenFile, Protect(token));
    }

    public void ClearToken()
    {
        try
        {
            // Deleting a missing file doesn't throw; the catch covers a locked or denied file.
            File.Delete(TokenFile);
        }
        catch (Exception)
        {
            // Sign-out is best-effort too: an already-missing file is the goal.
        }
    }
}
