using System.Globalization;
using System.Text;

namespace AlreVex;

/// <summary>
/// Tiny composer for single-page PDFs that use only the standard
/// Helvetica and Helvetica-Bold fonts.
/// </summary>
public static class MiniPdf
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot. For example, 2.23885 becomes "2.239".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    public static byte[] Page(double w, double h, string content)
    {
        // Entry i becomes object i+1, so this order must match the "2 0 R", "3 0 R", "4 0 R", "5 0
        // R" and "6 0 R" references.
        string[] obj = ["<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            $"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {N(w)} {N(h)}]/Contents 4 0 R/Resources<</Font<</R 5 0 R/B 6 0 R>>>>>>",
            $"<</Length {Encoding.Latin1.GetByteCount(content)}>>\nstream\n{content}\nendstream",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica-Bold/Encoding/WinAnsiEncoding>>"];
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Latin1 writes exactly one byte per char, so the StringBuilder length is also the byte
        // offset that the xref table needs.
        for (int i = 0; i < obj.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{obj[i]}\nendobj\n"); }
        int xref = sb.Length;
        // Entry 0 is the free-list head. Every entry is exactly 20 bytes, including the space
        // before "\n".
        sb.Append($"xref\n0 {obj.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<</Size {obj.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    private static string Text(string s, bool bold, double size, double x, double y)
    {
        var pdf = new StringBuilder();
        // Parentheses and backslashes are escaped so the string literal stays closed. Anything
        // outside printable ASCII prints as '?'.
        foreach (char ch in s) { if (ch is '(' or ')' or '\\') pdf.Append('\\'); pdf.Append(ch is >= ' ' and <= '~' ? ch : '?'); }
        return $"BT /{(bold ? "B" : "R")} {N(size)} Tf {N(x)} {N(y)} Td ({pdf}) Tj ET\n";
    }

    /// <summary>The mark: a filled rounded square with an open white stroked path, drawn at the given size.</summary>
    public static string Mark(double x, double y, double size)
    {
        double u = size / 30;
        const double r = 5;
        double c = r * 0.4477;
        // The matrix flips y and scales a 30-unit box with y pointing down. At size 96, u is 3.2.
        return $"q {N(u)} 0 0 {N(-u)} {N(x)} {N(y + size)} cm 0 g " +
            $"5 0 m 25 0 l {N(30 - c)} 0 30 {N(c)} 30 5 c 30 25 l 30 {N(30 - c)} {N(30 - c)} 30 25 30 c " +
            $"5 30 l {N(c)} 30 0 {N(30 - c)} 0 25 c 0 5 l 0 {N(c)} {N(c)} 0 5 0 c f " +
            $"1 G 3 w 1 j 8 22 m 8 8 l 16 8 l {N(16 + r * 0.5523)} 8 21 {N(13 - r * 0.5523)} 21 13 c 21 {N(13 + r * 0.5523)} {N(16 + r * 0.5523)} 18 16 18 c 8 18 l S Q\n";
    }

    /// <summary>Mark and wordmark side by side, centred on the given point.</summary>
    public static string Lockup(double centerX, double centerY, double height)
    {
        const double emPerGlyph = 0.72, markToText = 0.35;
        double fontSize = height * emPerGlyph;
        double glyphsAdvanceEm = 11.392; // width of "Booked with DrariRo" in em
        // With height 20, fontSize is 14.4 and width is 20 + 7 + 164.04 = 191.04.
        double width = height + markToText * height + glyphsAdvanceEm * fontSize;
        double x = centerX - width / 2;
        return Mark(x, centerY - height / 2, height)
            + "0 g " + Text("Booked with DrariRo", true, fontSize, x + height + markToText * height,
                centerY - fontSize * 0.36);
    }

    /// <summary>
    /// A one-page test label for the given printer: the mark, a bold title, the printer name
    /// and bars of increasing width. On A4 the label is drawn at the top left of the page.
    /// </summary>
    public static byte[] TestLabel(string printer, Paper paper = Paper.FourBySix)
    {
        // Names longer than 34 chars keep 33 chars plus "...", giving 36 in total.
        string label = printer.Length > 34 ? printer[..33] + "..." : printer;
        var (width, height) = Papers.Points(paper);
        double pad = paper == Paper.A4 ? 24 : 12;
        var c = new StringBuilder();
        // Stock outline, so a test page shows the full sheet.
        c.Append($"0 G 0 g 1.5 w {N(pad)} {N(pad)} {N(width - 2 * pad)} {N(height - 2 * pad)} re S\n");
        if (paper == Paper.A4)
        {
            // This q is closed only by the Q under the same A4 test further down.
            c.Append($"q 1 0 0 1 {N(pad)} {N(height - 432 - pad)} cm\n");
        }
        c.Append(Mark(30, 306, 96)).Append("0 g\n");
        c.Append(Text("Test label", true, 36, 30, 250));
        c.Append(Text(label.Length == 0 ? "DrariRo Print" : label, false, 13, 30, 221));
        c.Append("30 200 228 2 re f\n");
        c.Append(Text("Check that all four sides of the", false, 13, 30, 176));
        c.Append(Text("outer box printed, on one " + (paper == Paper.A4 ? "page" : "label") + ".", false, 13, 30, 158));
        c.Append(Text("The bars should be sharp and separate.", false, 11, 30, 120));
        // Bars of growing width, three of each.
        double x = 30;
        foreach (double h in new[] { 0.75, 1, 1.5, 2, 3, 4, 5.5, 7 })
            for (int i = 0; i < 3; i++) { c.Append($"{N(x)} 32 {N(h)} 74 re f\n"); x += h * 2 + 3.4; }
        if (paper == Paper.A4)
        {
            c.Append("Q\n");
        }
        return Page(width, height, c.ToString());
    }
}
