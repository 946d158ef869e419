// Stand-in for Windows' print system off Windows: the parts of System.Drawing.Printing and
// Graphics.GetHdc that WindowsPlatform uses. The printers are the queues in printers.txt beside
// the program, or in the file that DRARIRO_PRINTERS names. A page is the requested paper when the
// queue lists it or lists no sizes, else the queue's first size, as a driver falls back. Its device
// handle is read by the gdi32 stand-in (gdi32.c), which writes what is drawn as a BMP file. A job's
// pages go into a folder named for the printer beside the queue file, or into PrintFileName; a
// cancelled job keeps none.

namespace System.Drawing.Printing;

internal sealed record Queue(string Name, int Dpi, int Margin, List<PaperSize> Sizes)
{
    public static string File => Environment.GetEnvironmentVariable("DRARIRO_PRINTERS")
        ?? Path.Combine(AppContext.BaseDirectory, "printers.txt");

    /// <summary>Lines of "name | dpi | margin | sizes"; # starts a comment.</summary>
    public static List<Queue> All() =>
        System.IO.File.ReadLines(File).Where(line => !line.StartsWith('#') && line.Contains('|'))
            .Select(line => line.Split('|', StringSplitOptions.TrimEntries))
            .Select(part => new Queue(part[0], int.Parse(part[1]), int.Parse(part[2]),
                part[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(size => size.Split(' ')).Select(size => (Name: size[0], Sides: size[1].Split('x')))
                    .Select(size => new PaperSize(size.Name, int.Parse(size.Sides[0]), int.Parse(size.Sides[1])))
                    .ToList()))
            .ToList();

    public static Queue? Find(string name) => All().FirstOrDefault(queue => queue.Name == name);
}

internal sealed class PaperSize(string name, int width, int height)
{
    public string PaperName => name;
    public int Width => width;
    public int Height => height;
}

internal sealed record Margins(int Left, int Right, int Top, int Bottom);

internal enum Duplex { Default = -1, Simplex = 1 }

internal sealed class PrinterSettings
{
    public static List<string> InstalledPrinters => Queue.All().Select(queue => queue.Name).ToList();
    public string PrinterName { get; set; } = "";
    public bool IsValid => Queue.Find(PrinterName) is not null;
    public List<PaperSize> PaperSizes => Queue.Find(PrinterName)?.Sizes ?? [];
    public int Copies { get; set; } = 1;
    public Duplex Duplex { get; set; } = Duplex.Default;
    public bool PrintToFile { get; set; }
    public string PrintFileName { get; set; } = "";
}

internal sealed class PageSettings
{
    public PaperSize? PaperSize { get; set; }
    public bool Landscape { get; set; }
    public Margins? Margins { get; set; }
}

internal class PrintController;

internal sealed class StandardPrintController : PrintController;

internal sealed class PrintPageEventArgs(Graphics graphics) : EventArgs
{
    public Graphics? Graphics => graphics;
    public bool Cancel { get; set; }
    public bool HasMorePages { get; set; }
}

internal sealed class PrintDocument : IDisposable
{
    public string DocumentName { get; set; } = "document";
    public PrintController? PrintController { get; set; }
    public PrinterSettings PrinterSettings { get; } = new();
    public PageSettings DefaultPageSettings { get; } = new();
    public event EventHandler<PrintPageEventArgs>? PrintPage;

    /// <summary>Raises PrintPage once a page until HasMorePages is false or a page cancels.</summary>
    public void Print()
    {
        var queue = Queue.Find(PrinterSettings.PrinterName)
            ?? throw new InvalidOperationException($"There is no printer named {PrinterSettings.PrinterName}.");
        var asked = DefaultPageSettings.PaperSize;
        var paper = asked is not null && (queue.Sizes.Count == 0
            || queue.Sizes.Any(size => size.Width == asked.Width && size.Height == asked.Height))
            ? asked : queue.Sizes.FirstOrDefault() ?? new PaperSize("Letter", 850, 1100);
        int Dots(int hundredths) => (int)Math.Round(hundredths * queue.Dpi / 100.0);
        var margin = Dots(queue.Margin);
        int[] device = [queue.Dpi, queue.Dpi, Dots(paper.Width), Dots(paper.Height), margin, margin,
            Dots(paper.Width) - 2 * margin, Dots(paper.Height) - 2 * margin];

        var spool = Directory.CreateTempSubdirectory("print job ");
        try
        {
            var pages = new List<string>();
            PrintPageEventArgs page;
            do
            {
                pages.Add(Path.Combine(spool.FullName, $"page {pages.Count + 1}.bmp"));
                page = new PrintPageEventArgs(new Graphics(device, pages[^1]));
                PrintPage?.Invoke(this, page);
                if (page.Cancel) return;
            }
            while (page.HasMorePages);

            var folder = PrinterSettings.PrintToFile ? null
                : Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Queue.File))!, queue.Name)).FullName;
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff");
            for (var i = 0; i < pages.Count; i++)
            {
                if (!System.IO.File.Exists(pages[i])) continue;
                var to = folder is null
                    ? PrinterSettings.PrintFileName + (i == 0 ? "" : $" ({i + 1})")
                    : Path.Combine(folder, $"{stamp} {DocumentName} {i + 1}.bmp");
                System.IO.File.Move(pages[i], to, overwrite: true);
            }
        }
        finally
        {
            spool.Delete(recursive: true);
        }
    }

    public void Dispose()
    {
    }
}
