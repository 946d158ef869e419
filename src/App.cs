using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Threading;

namespace AlreVex;

/// <summary>Avalonia wiring: a background process with a window on demand.</summary>
public sealed class App : Application
{
    /// <summary>Signalled by a second launch to raise the window.</summary>
    public static System.Threading.EventWaitHandle? Show;

    /// <summary>Launched at login: start without showing a window.</summary>
    public static bool Background;

    public override void Initialize() { }

    public override void OnFrameworkInitializationCompleted()
    {
        // Settings must be loaded before the tray or the window reads them.
        Settings.Load();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the window does not end the process. The app keeps running from the tray
            // until an explicit shutdown.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The handle is released on exit, and the listener then stops waiting.
            lifetime.Exit += (_, _) => { Show?.Dispose(); };
            _ = Tray.MenuInstance();
            if (!Background) Tray.OpenSetUp();
            Tray.Refresh();

            // Listen for window-raise requests from subsequent launches.
            if (Show != null)
            {
                // The wait blocks for as long as the app runs, so it stays off the UI thread.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        while (true)
                        {
                            // The handle is auto-reset, so each Set from a second launch raises
                            // the window exactly once.
                            if (!Show.WaitOne(Timeout.Infinite)) break;
                            Tray.OpenSetUp();
                        }
                    }
                    catch (SynchronizationLockException) { }
                    catch (NullReferenceException) { }
                });
            }
        }
    }
}
