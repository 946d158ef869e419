using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using System;
using System.Threading;

namespace AlreVex;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The check runs before the single-instance test, so it works while another copy is
        // running. Its result becomes the exit code.
        if (Array.Exists(args, argument => argument == "--check")) return Check.Run();
        Updater.AfterUpdate(args, Environment.ProcessPath);
        // One copy of the app. A second launch raises the existing window
        // instead of printing a second copy of every label.
        const string identity = "Local\\AlreVex.Show";
        using EventWaitHandle show = new(false, EventResetMode.AutoReset, identity, out bool alone);
        // Another copy owns the handle. Signal it to show its window, then exit.
        if (!alone) { show.Set(); return 0; }
        // The using declaration disposes the handle when Main returns, after the app has shut
        // down.
        App.Show = show;
        App.Background = Array.Exists(args, a => a == "--background");
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }
}
