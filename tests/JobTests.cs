using AlreVex;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using static Tests.Setup;

namespace Tests;

/// <summary>One test a job, through Controller, WindowsPlatform, Api and Updater as App joins them.</summary>
public class JobTests
{
    [AvaloniaFact]
    public void StartShowsNotConnectedAndTheCodeBox()
    {
        var window = new MainWindow(Controller(new Uri("http://127.0.0.1:9/")));
        window.Show();
        // Only visuals that are effectively visible count, so a code box that exists but is hidden
        // would fail the test.
        var shown = window.GetVisualDescendants().Where(visual => visual.IsEffectivelyVisible).ToList();
        Assert.Contains(shown.OfType<TextBlock>(), block => block.Text == "Not connected");
        Assert.Contains(shown.OfType<TextBox>(), box => box.PlaceholderText == "XXXX-XXXX");
        window.Close();
    }

    [Fact]
    public void ASecondLaunchSignalsTheFirstAndExits()
    {
        // The first copy's handle, made as Program makes it; App.Show has its type.
        object[] arguments = [false, EventResetMode.AutoReset, "Local\\AlreVex.Show", false];
        // The constructor is reached through App.Show's field type, so the test uses whichever
        // EventWaitHandle the build compiled in; the out argument createdNew comes back in
        // arguments[3], and disposing the handle frees the name for later tests.
        using var first = (WaitHandle)typeof(App).GetField("Show")!.FieldType.GetConstructors()[0].Invoke(arguments);
        Assert.True((bool)arguments[3]);
        // Program.Main runs here as a second launch of the same name: it must signal the first
        // handle and return 0, and WaitOne proves the signal arrived within five seconds.
        Assert.Equal(0, Program.Main([]));
        Assert.True(first.WaitOne(5000));
    }

    [Fact]
    public void CheckDrawsTheTestLabelIntoAFile()
    {
        var file = Path.Combine(Path.GetTempPath(), "DrariRo Print check.prn");
        // The check always writes to this fixed temp path, so an old file is deleted first to keep
        // it from passing the test.
        File.Delete(file);
        Assert.Equal(0, Program.Main(["--check"]));
        var (width, height, black) = Bmp(file);
        // 812 by 1218 dots is 4 by 6 inches at 203 dots an inch, the whole label page. The
        // black-pixel range shows a drawing reached the page, neither blank nor filled.
        Assert.Equal((812, 1218), (width, height));
        Assert.InRange(black, 20_000, 400_000);
    }

    [Fact]
    public async Task ConnectExchangesTheCodeForASavedToken()
    {
        await using var server = await Running.Start("--branch", "Queen Street");
        var settings = Path.Combine(Folder(), "settings.json");
        var app = Controller(server.Uri, settings);
        // A seven-character code is refused before any call, which the empty request log shows.
        await app.Connect(server.Code[..7]);
        Assert.Empty(server.Requests);
        await app.Connect("ZZZZ-ZZZZ");
        Assert.False(app.Connected);
        Assert.StartsWith("That connection code isn't right.", app.Message);
        // The server keeps only letters and digits and upper-cases them, so a lower-case code with
        // a dash still pairs.
        await app.Connect(server.Code.ToLowerInvariant().Insert(4, "-"));
        Assert.True(app.Connected);
        Assert.Equal("Queen Street", app.Branch);
        // A fresh Controller on the same settings file is connected, so the token outlived the
        // first one.
        Assert.True(new Controller(new WindowsPlatform(), server.Uri, settings).Connected);
    }

    [Fact]
    public async Task ChooseTheLabelPrinter()
    {
        await using var server = await Running.Start();
        var app = await Connected(server);
        Assert.Equal(["Label Printer", "Office Printer", "Plain Printer"], app.Printers);
        app.ChoosePrinter("Office Printer");
        Assert.True(app.PrinterFound);
        Assert.True(app.Unsupported);
        app.ChoosePrinter("Label Printer");
        Assert.False(app.Unsupported);
        app.ChoosePrinter("Gone Printer");
        Assert.Equal("Printer not found", app.Status.Title);
    }

    [Fact]
    public async Task PrintATestLabel()
    {
        await using var server = await Running.Start();
        var app = await Connected(server);
        app.ChoosePrinter("Office Printer");
        var office = Pages("Office Printer").Length;
        await app.PrintTest();
        Assert.False(app.Tested);
        Assert.Equal("The printer didn't accept 4x6 paper. Set its paper size to 4x6, then print a test label.", app.Message);
        // A refused paper size adds no page to the office queue.
        Assert.Equal(office, Pages("Office Printer").Length);

        app.ChoosePrinter("Label Printer");
        var before = Pages("Label Printer");
        await app.PrintTest();
        Assert.True(app.Tested);
        var page = Assert.Single(Pages("Label Printer").Except(before));
        var (width, height, black) = Bmp(page);
        Assert.Equal((812, 1218), (width, height));
        Assert.InRange(black, 20_000, 400_000);
    }

    [Fact]
    public async Task ConfirmTheTestLabelThenTurnAutoPrintOnAndOff()
    {
        await using var server = await Running.Start();
        var app = await Connected(server);
        app.ChoosePrinter("Label Printer");
        app.SetAuto(true);
        // Auto-print stays off until a test label has been printed and confirmed.
        Assert.False(app.Auto);
        await app.PrintTest();
        app.ConfirmTest();
        app.SetAuto(true);
        Assert.Equal("Ready to print", app.Status.Title);
        app.SetAuto(false);
        Assert.Equal("Auto-print is off", app.Status.Title);
        app.SetAuto(true);
        app.ChoosePrinter("Plain Printer");
        // Choosing another printer drops both the confirmation and auto-print.
        Assert.False(app.Confirmed);
        Assert.False(app.Auto);
    }

    [Fact]
    public async Task NewLabelsPrintAsTheyArrive()
    {
        await using var server = await Running.Start();
        var app = await Ready(server);
        // The server hands out the oldest PDF that wasn't handed out before, with its file name as
        // the order.
        File.WriteAllBytes(Path.Combine(server.Jobs, "#1001.pdf"), Label());
        var before = Pages("Label Printer");
        // CheckOnce gives 0 after printing a label; it gives 15 when the server can't be reached
        // and null in the cases below.
        Assert.Equal(0, await app.CheckOnce());
        Assert.Equal(("#1001", true), (app.Printed!.Order, app.Printed.Sent));
        Assert.True(Bmp(Assert.Single(Pages("Label Printer").Except(before))).Black > 20_000);
        Assert.Contains(server.Requests, request => request.StartsWith("/print/label") && request.Contains("\"labelSizes\":[\"4x6\",\"A4\"]"));
        Assert.Contains(server.Requests, request => request.StartsWith("/print/report") && request.Contains("\"SENT\""));

        // A file that isn't a PDF must still be reported, as FAILED, with the order in the
        // message.
        File.WriteAllText(Path.Combine(server.Jobs, "#1002.pdf"), "not a PDF");
        await app.CheckOnce();
        Assert.Equal(("#1002", false), (app.Printed!.Order, app.Printed.Sent));
        Assert.Equal("#1002: The label file could not be read. Check DrariRo Settings.", app.Message);
        Assert.Contains(server.Requests, request => request.StartsWith("/print/report") && request.Contains("\"FAILED\""));
        // Each file is handed out only once, so this check finds no job.
        Assert.Null(await app.CheckOnce());
    }

    [Fact]
    public async Task TheServersLabelSizeReplacesTheSavedOne()
    {
        await using var server = await Running.Start("--label-size", "A4");
        var app = await Ready(server);
        Assert.False(app.Unsupported);
        await app.CheckOnce();
        // The server's A4 replaces the saved 4x6, and the label printer then counts as
        // unsupported.
        Assert.Equal(Paper.A4, app.Paper);
        Assert.True(app.Unsupported);
    }

    [Fact]
    public async Task DisconnectTellsTheServerOnlyWhenAutoPrintWasOn()
    {
        await using var server = await Running.Start();
        var app = await Ready(server);
        await app.Disconnect();
        Assert.False(app.Connected);
        Assert.Null(new WindowsPlatform().LoadToken());
        // Turning auto-print off on disconnect is the last request the server saw.
        Assert.Contains("/print/next {\"autoPrint\":false", server.Requests.Last());

        await using var other = await Running.Start();
        app = await Connected(other);
        await app.Disconnect();
        // This pairing never had auto-print on, so disconnecting makes no call.
        Assert.DoesNotContain(other.Requests, request => request.StartsWith("/print/next"));
    }

    [Fact]
    public async Task APairingTheServerForgotIsForgotten()
    {
        var settings = Path.Combine(Folder(), "settings.json");
        await using (var server = await Running.Start())
        {
            await Controller(server.Uri, settings).Connect(server.Code);
        }

        await using var restarted = await Running.Start();
        var app = new Controller(new WindowsPlatform(), restarted.Uri, settings);
        app.ChoosePrinter("Label Printer");
        var raised = false;
        app.NeedsAttention += () => raised = true;
        Assert.Null(await app.CheckOnce());
        Assert.False(app.Connected);
        Assert.True(raised);
        Assert.StartsWith("This computer isn't connected to DrariRo.", app.Message);
        Assert.Null(new WindowsPlatform().LoadToken());
    }

    [Fact]
    public async Task AServerThatCantBeReachedIsTriedAgain()
    {
        // Not disposed with using, because the test disposes it itself to make the server
        // unreachable.
        var server = await Running.Start();
        var app = await Ready(server);
        await server.DisposeAsync();
        Assert.Equal(15, await app.CheckOnce());
        Assert.Equal("Can't reach DrariRo", app.Status.Title);
    }

    [Fact]
    public void OpenWhenILogIn()
    {
        var app = Controller(new Uri("http://127.0.0.1:9/"));
        // A fresh WindowsPlatform reads the setting back, so it was stored and not only held in
        // the Controller.
        app.SetOpensAtLogin(true);
        // Read back through the Run value, which must hold this executable's command.
        Assert.True(new WindowsPlatform().OpensAtLogin);
        app.SetOpensAtLogin(false);
        Assert.False(app.OpensAtLogin);
    }

    [Fact]
    public async Task SelfUpdateReplacesTheExecutableAndRestarts()
    {
        var folder = AppFolder();
        var exe = Path.Combine(folder, "DrariRo Print");
        File.WriteAllText(exe, "old");
        var said = Path.Combine(folder, "started with");
        // The script writes the arguments it was started with into the "started with" file, so the
        // restart's command line can be read back.
        var script = $"#!/bin/sh\necho \"$@\" > '{said}'\n#{new string('x', 1_000_000)}\n";
        var zip = Path.Combine(Folder(), "DrariRo Print 9.9.9.zip");
        File.WriteAllBytes(zip, Zip((Updater.ExeName, System.Text.Encoding.UTF8.GetBytes(script)), ("notes.txt", [1])));
        // The server offers the zip as 9.9.9 to any other version, so the first check installs it.
        await using var server = await Running.Start("--update", zip, "--update-version", "9.9.9");
        var app = await Ready(server);
        // As App joins them.
        app.Install = async update =>
        {
            await Updater.Install(update, server.Uri, exe, Path.Combine(folder, "update"));
            Updater.Restart(exe);
        };
        await app.CheckOnce();
        // Install keeps the old executable as exe.old and unpacks the zip's other entries beside
        // it.
        Assert.Equal("old", File.ReadAllText(exe + ".old"));
        Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
        // The restarted script runs on its own, so this polls for up to ten seconds.
        for (var wait = 0; wait < 100 && !File.Exists(said); wait++) await Task.Delay(100);
        var arguments = File.ReadAllText(said).Split(' ', StringSplitOptions.TrimEntries);
        Assert.Equal(["--background", "--after-update", Environment.ProcessId.ToString()], arguments);
        // What the new copy's Program.Main does first, here for an old copy that takes a second to quit.
        using var old = System.Diagnostics.Process.Start("sleep", "1");
        var started = DateTime.Now;
        // The last argument is swapped for a process that lives about a second: AfterUpdate must
        // wait for it to exit and then delete exe.old.
        Updater.AfterUpdate([.. arguments[..^1], old.Id.ToString()], exe);
        Assert.True(old.HasExited && DateTime.Now - started > TimeSpan.FromSeconds(.5));
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public async Task ACopyInTheTempFolderAsksToBeMovedOnce()
    {
        var zip = Path.Combine(Folder(), "update.zip");
        File.WriteAllBytes(zip, Zip((Updater.ExeName, new byte[1_000_000])));
        await using var server = await Running.Start("--update", zip, "--update-version", "9.9.9");
        var app = await Ready(server);
        var tries = 0;
        app.Install = update =>
        {
            tries++;
            // The target executable sits in the temp folder, so Install declines and asks for the
            // program to be moved.
            return Updater.Install(update, server.Uri, Path.Combine(Folder(), "DrariRo Print"), Folder());
        };
        await app.CheckOnce();
        await app.CheckOnce();
        // The second check doesn't try again, so the move request comes only once.
        Assert.Equal(1, tries);
        Assert.StartsWith("Version 9.9.9 is ready. To get updates automatically, quit DrariRo Print, move it", app.Message);
    }
}
