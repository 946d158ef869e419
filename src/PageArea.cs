namespace AlreVex;

using System;

/// <summary>A page, measured in dots.</summary>
/// <remarks>What the printer is handed, and what the label is rendered into.</remarks>
public sealed record Dots(int Width, int Height, bool[] Black);

/// <summary>The printer's page and the part of it a label is drawn into, in dots.</summary>
public sealed record PageArea(double DpiX, double DpiY, int PaperWidth, int PaperHeight, int OffsetX, int OffsetY, int Width, int Height)
{
    /// <summary>The whole sheet of the given paper, with no offset.</summary>
    public static PageArea Full(int dpi, Paper paper = Paper.FourBySix)
    {
        // Points are 1/72 inch, so at 203 dpi a 288 × 432 point sheet is 812 × 1218 dots.
        var (width, height) = Papers.Points(paper);
        var w = (int)Math.Round(width / 72 * dpi);
        var h = (int)Math.Round(height / 72 * dpi);
        return new(dpi, dpi, w, h, 0, 0, w, h);
    }

    /// <summary>Whether the sheet is the given paper, to within 0.12 inch each way.</summary>
    public bool Fits(Paper paper)
    {
        var (width, height) = Papers.Points(paper);
        // Compared in inches, each axis on its own, so a sideways sheet does not fit. For example,
        // 812 dots at 203 dpi is 4 inches.
        return Math.Abs(PaperWidth / DpiX - width / 72) <= 0.12 &&
               Math.Abs(PaperHeight / DpiY - height / 72) <= 0.12;
    }
}
