/*
 * These tests pin down the rules the print jobs rest on: how a label PDF becomes printer dots,
 * which paper a page or printer counts as, when printing fails or is unsure, which parts of a
 * server reply are read, and when an update install is refused. Inputs come from Setup's helpers.
 * Canned serves one fixed status and body on loopback, so Api and Updater run over real HTTP. The
 * printer test points DRARIRO_PRINTERS at its own file and puts it back afterwards, which works
 * because Setup turns off parallel test runs.
 */
using System.Security.Cryptography;
using AlreVex;
using static Tests.Setup;

namespace Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void ALabelComesOutInPrinterDotsWithTheLogoOnlyWhereThereIsRoom()
    {
        // Renders page 0 over the full 4x6 area at 203 dpi, so the page is 4×203 = 812 by 6×203 =
        // 1218 dots. Row r then starts at index r×812, which is how the strip slice below is cut.
        bool[] Render(byte[] pdf, bool addLogo)
        {
            using var label = new LabelDocument(pdf, addLogo);
            var dots = label.Render(0, PageArea.Full(203));
            Assert.Equal((812, 1218), (dots.Width, dots.Height));
            return dots.Black;
        }

        // The strip runs from 8 to 36 points above the bottom: rows 1146 to 1202 at 203 dpi.
        Assert.Contains(true, Render(Label(""), true)[(1146 * 812)..(1202 * 812)]);
        // A blank label without the logo has no black dot at all, so any ink in the strip above
        // comes from the logo.
        Assert.DoesNotContain(true, Render(Label(""), false));
        // A full-width bar 20 points up lies inside the logo strip, so there is no room for the
        // logo and both renders come out identical.
        var inked = Label("0 g 0 20 288 2 re f\n");
        Assert.Equal(Render(inked, false), Render(inked, true));
        // A landscape 432x288 page gets no logo either and stays all white.
        Assert.DoesNotContain(true, Render(MiniPdf.Page(432, 288, ""), true));
        // Bytes that aren't a PDF are refused with AppError.
        Assert.Throws<AppError>(() => new LabelDocument("not a PDF"u8.ToArray()));
    }

    [Theory]
    [InlineData(Paper.FourBySix)]
    [InlineData(Paper.A4)]
    public void ATestLabelIsOnePageOfItsPaper(Paper paper)
    {
        using var label = new LabelDocument(MiniPdf.TestLabel("Label Printer", paper));
        Assert.Equal(1, label.PageCount);
        Assert.Equal(paper, label.PaperOf(0));
    }

    [Fact]
    public void PapersMatchWithinTenPointsEitherWayAndPagesFitPerAxis()
    {
        // 298x442 is 10 points off 288x432 on each axis and still matches, and 432x288 matches
        // too, so orientation is ignored here. 299 is 11 points off, so it has no paper.
        Assert.Equal(Paper.FourBySix, Papers.Of(298, 442));
        Assert.Equal(Paper.FourBySix, Papers.Of(432, 288));
        Assert.Equal(Paper.A4, Papers.Of(595, 842));
        Assert.Null(Papers.Of(299, 432));
        // Parse doesn't accept the lower-case name.
        Assert.Null(Papers.Parse("a4"));

        Assert.True(PageArea.Full(203).Fits(Paper.FourBySix));
        Assert.True(PageArea.Full(300, Paper.A4).Fits(Paper.A4));
        Assert.True(new PageArea(300, 300, 1235, 1765, 50, 50, 1135, 1665).Fits(Paper.FourBySix));
        Assert.False(new PageArea(300, 300, 1237, 1800, 0, 0, 1237, 1800).Fits(Paper.FourBySix));
        // Unlike Papers.Of, Fits compares width with width, so a landscape 1218x812 area at 203
        // dpi does not fit 4x6.
        Assert.False(new PageArea(203, 203, 1218, 812, 0, 0, 1218, 812).Fits(Paper.FourBySix));
    }

    [Fact]
    public void APrinterListsTheClosestPortraitSizeWithinATenthOfAnInch()
    {
        var queues = Path.Combine(Folder(), "printers.txt");
        // Sizes are in hundredths of an inch. Near offers Wide (2 and 2 off) and Close (2 and 1
        // off), and Close is the nearer; Far is 15 off. Sideways lists only a landscape size, so
        // it gives false. Bare lists none and Gone isn't in the file, so both give null.
        File.WriteAllLines(queues, ["Near | 203 | 0 | Far 415x600, Wide 402x598, Close 398x601", "Sideways | 203 | 0 | 4x6 600x400",
            "Bare | 203 | 0 |"]);
        // Saved so the finally block can restore the run-wide file for later tests.
        var saved = Environment.GetEnvironmentVariable("DRARIRO_PRINTERS");
        Environment.SetEnvironmentVariable("DRARIRO_PRINTERS", queues);
        try
        {
            var platform = new WindowsPlatform();
            Assert.Equal([true, false, null, null],
                new[] { "Near", "Sideways", "Bare", "Gone" }.Select(printer => platform.ListsPaper(printer, Paper.FourBySix)));
            // Printed pages land as BMPs in a folder named after the printer, beside the printers
            // file.
            Assert.Equal(PrintStatus.Sent, platform.Print("Near", Label(), "label").Status);
            // 398 hundredths at 203 dpi: the page the closest size gave.
            Assert.Equal(808, Bmp(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(queues)!, "Near")).Single()).Width);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRARIRO_PRINTERS", saved);
        }
    }

    [Fact]
    public void PrintingIsFailedBeforeAnyPageAndUnsureAfter()
    {
        // A missing printer and a 612x792 page both fail before any page is made. An output path
        // whose folder doesn't exist comes back as unsure instead.
        Assert.Equal(new PrintResult(PrintStatus.Failed, "The printer can't be found."),
            WindowsPlatform.Print("Gone Printer", Label(), "label", null));
        Assert.Equal(new PrintResult(PrintStatus.Failed, "This label isn't 4x6 or A4. Use Print Label in DrariRo."),
            WindowsPlatform.Print("Label Printer", MiniPdf.Page(612, 792, ""), "label", null));
        Assert.Equal(new PrintResult(PrintStatus.Unsure, "Windows could not confirm that the label was sent."),
            WindowsPlatform.Print("Label Printer", Label(), "label", "/no such folder/label.prn"));
    }

    [Theory]
    [InlineData("[]", null, null, null)]
    [InlineData("""{"job":{"id":7},"labelSize":"a4","update":{"version":"2.0.0","url":"/downloads/u.zip","sha256":"ab","bytes":"5"}}""",
        null, null, null)]
    [InlineData("""{"job":{"id":"7"},"labelSize":"A4","update":{"version":"2.0.0","url":"/downloads/u.zip","sha256":"ab","bytes":5}}""",
        "7", Paper.A4, "2.0.0")]
    public async Task NextReadsOnlyWholeParts(string reply, string? job, Paper? paper, string? update)
    {
        // "[]" isn't an object, so nothing is read. The second reply has a numeric id, lower-case
        // "a4" and a string byte count, so each of those parts is dropped. Only the third reply,
        // with every type right, fills in all three parts.
        await using var server = await Canned.Start(200, reply);
        var next = await new Api(server.Uri, "token").Next(true);
        Assert.Equal(job is null ? null : new Job(job, ""), next.Job);
        Assert.Equal(paper, next.LabelSize);
        Assert.Equal(update, next.Update?.Version);
    }

    [Theory]
    [InlineData(500, """{"error":"Try again later."}""", "Try again later.", 500)]
    [InlineData(502, "<html>Bad gateway</html>", "DrariRo could not be reached (502).", 502)]
    [InlineData(204, "", "DrariRo could not be reached (204).", 204)]
    [InlineData(200, "<html>", "Unexpected reply from DrariRo.", 0)]
    public async Task ErrorRepliesCarryTheServersMessage(int status, string body, string message, int code)
    {
        // A JSON error body supplies the message. Other bodies get a generic message with the
        // status. A 200 with an unreadable body gives status 0.
        await using var server = await Canned.Start(status, body);
        var error = await Assert.ThrowsAsync<AppError>(() => new Api(server.Uri, "token").Next(true));
        Assert.Equal((message, code), (error.Message, error.Status));
    }

    [Theory]
    [InlineData("off the server")]
    [InlineData("wrong hash")]
    [InlineData("wrong size")]
    [InlineData("no executable")]
    [InlineData("small executable")]
    public async Task InstallRefusesAndLeavesTheOldFiles(string fault)
    {
        // The small executable is one byte short of the 1,000,000 bytes the other cases use.
        var zip = Zip((fault == "no executable" ? "Other.exe" : Updater.ExeName, new byte[fault == "small executable" ? 999_999 : 1_000_000]));
        await using var server = await Canned.Start(200, zip);
        var hash = Convert.ToHexString(SHA256.HashData(zip));
        var update = fault switch
        {
            "off the server" => new Update("2.0.0", "https://elsewhere.example/downloads/u.zip", hash, zip.Length),
            "wrong hash" => new Update("2.0.0", "/downloads/u.zip", new string('0', 64), zip.Length),
            "wrong size" => new Update("2.0.0", "/downloads/u.zip", hash, zip.Length + 1),
            _ => new Update("2.0.0", "/downloads/u.zip", hash, zip.Length),
        };
        var folder = AppFolder();
        var exe = Path.Combine(folder, "DrariRo Print");
        File.WriteAllText(exe, "old");
        var error = await Assert.ThrowsAsync<AppError>(() => Updater.Install(update, server.Uri, exe, Path.Combine(folder, "update")));
        Assert.Equal("The update couldn't be checked, so it wasn't installed.", error.Message);
        // Only the old executable remains: no update folder or new files are left behind.
        Assert.Equal([exe], Directory.GetFileSystemEntries(folder));
        Assert.Equal("old", File.ReadAllText(exe));
    }

    [Theory]
    [InlineData(new byte[] { 1 }, false)]
    [InlineData(new byte[] { 2 }, true)]
    public async Task ALibraryTheAppHoldsFailsTheInstallUnlessItIsTheUpdatesOwn(byte[] held, bool installs)
    {
        // The update carries its own libpdfium.so holding the single byte 2.
        var zip = Zip((Updater.ExeName, new byte[1_000_000]), ("libpdfium.so", [2]));
        await using var server = await Canned.Start(200, zip);
        var update = new Update("2.0.0", "/downloads/u.zip", Convert.ToHexString(SHA256.HashData(zip)), zip.Length);
        var folder = AppFolder();
        var exe = Path.Combine(folder, "DrariRo Print");
        File.WriteAllText(exe, "old");
        var library = Path.Combine(folder, "libpdfium.so");
        File.WriteAllBytes(library, held);
        // Held as the running app holds its libraries: others may read it, not write it.
        using (File.Open(library, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Started while the library is still open, so the install meets the read-only share. A
            // library that differs from the update's makes it throw, while an identical one lets
            // it go through.
            var install = Updater.Install(update, server.Uri, exe, Path.Combine(folder, "update"));
            if (installs) await install;
            else await Assert.ThrowsAnyAsync<IOException>(() => install);
        }

        // 1,000,000 bytes is the new executable; 3 is the length of "old".
        Assert.Equal(installs ? 1_000_000 : 3, new FileInfo(exe).Length);
    }
}
