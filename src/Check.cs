namespace AlreVex;

/// <summary>The self-check behind --check: a test label through the printing path.</summary>
public static class Check
{
    /// <summary>
    /// Draws a test label at the saved label size for the saved printer, else the first installed
    /// one, through WindowsPlatform.Print into a file in the temp folder. 0 when it was sent.
    /// </summary>
    public static int Run()
    {
        var settings = Settings.Load(Path.Combine(Settings.Folder, "settings.json"));
        var printer = settings.Printer.Length > 0 ? settings.Printer
            : new WindowsPlatform().Printers().FirstOrDefault();
        if (printer is null)
        {
            Console.WriteLine("Check: no printer is installed.");
            return 1;
        }

        var paper = Papers.Parse(settings.LabelSize).GetValueOrDefault();
        var file = Path.Combine(Path.GetTempPath(), "DrariRo Print check.prn");
        var result = WindowsPlatform.Print(printer, MiniPdf.TestLabel(printer, paper), "DrariRo test label", file);
        Console.WriteLine(result.Status == PrintStatus.Sent
            ? $"Check: a {Papers.Name(paper)} test label for {printer} was drawn into {file}."
            : $"Check: the {Papers.Name(paper)} test label for {printer} was {result.Status}: {result.Error}");
        return result.Status == PrintStatus.Sent ? 0 : 1;
    }
}
