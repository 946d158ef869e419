/*
 * Runs the tray app on the desktop lifetime. It builds one Controller, the main window and a tray
 * icon whose menu holds a disabled status item, Open and Quit. The Changed event refreshes the
 * tray. A tray click, Open, NeedsAttention and each signal from the Show handle set in Program all
 * go through ShowWindow. Program starts with OnExplicitShutdown, so a hidden window keeps the
 * process running. Quit and an installed update set quitting before calling Shutdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;

namespace AlreVex;

/// <summary>The tray app: one controller turns printer states into a window
/// and a tray tooltip. Closing the window hides it; the app stays until Quit
/// or shutdown.</summary>
public sealed partial class App : Application
{
    public override void Initialize()
    {
        Name = "DrariRo Print";
        Styles.Add(new FluentTheme());
        // Fluent supplies the look, and these three styles round every Button, TextBox and
        // ComboBox to a 6-pixel corner radius.
        Styles.Add(Style(x => x.OfType<Button>()));
        Styles.Add(Style(x => x.OfType<TextBox>()));
        Styles.Add(Style(x => x.OfType<ComboBox>()));
    }

    private static Style Style(Func<Selector, Selector> type)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        return style;
    }

    private MainWindow window = null!;
    private TrayIcon tray = null!;
    /// <summary>
    /// Null until the first ShowStatus, so that first call always sets the tray icon. After that,
    /// the icon changes only when Ready flips.
    /// </summary>
    private bool? trayOn;
    private bool quitting;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var app = new Controller(new WindowsPlatform(), Api.Live,
                System.IO.Path.Combine(Settings.Folder, "settings.json"));
            window = new MainWindow(app);

            // Closing the window hides it; quitting and shutdowns close it.
            window.Closing += (_, e) =>
            {
                // A quit or an application or system shutdown lets the close go ahead. Any other
                // close, such as the title-bar button, is cancelled, and the window only hides.
                if (quitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
                {
                    return;
                }

                e.Cancel = true;
                window.Hide();
            };

            var status = new NativeMenuItem { IsEnabled = false };
            var open = new NativeMenuItem("Open DrariRo Print");
            open.Click += (_, _) => ShowWindow(app);
            var quit = new NativeMenuItem("Quit");
            quit.Click += (_, _) =>
            {
                quitting = true;
                desktop.Shutdown();
            };
            tray = new TrayIcon
            {
                Menu = new NativeMenu { Items = { status, new NativeMenuItemSeparator(), open,
                    new NativeMenuItemSeparator(), quit } }
            };
            tray.Clicked += (_, _) => ShowWindow(app);

            void ShowStatus()
            {
                status.Header = app.Status.Title;
                tray.ToolTipText = $"DrariRo Print: {app.Status.Title}";
                if (trayOn != app.Ready)
                {
                    trayOn = app.Ready;
                    tray.Icon = Mark.Icon(app.Ready);
                }
            }

            app.Changed += ShowStatus;
            // Called once now so the tray has its header, tooltip and icon before any change
            // arrives.
            ShowStatus();

            TrayIcon.SetIcons(this, new TrayIcons { tray });
            app.Install = async update =>
            {
                // Without a known executable path there is nothing to replace, so CantReplace is
                // thrown before Install runs.
                var exe = Environment.ProcessPath
                    ?? throw new Updater.CantReplace();
                await Updater.Install(update, Api.Live, exe,
                    System.IO.Path.Combine(Settings.Folder, "update"));
                Updater.Restart(exe);
                // quitting is set before Shutdown so the Closing handler lets the window close
                // instead of hiding it.
                quitting = true;
                desktop.Shutdown();
            };
            app.NeedsAttention += () => ShowWindow(app);

            // A background start shows the window only when the app isn't ready.
            if (!Background || !app.Ready)
            {
                ShowWindow(app);
            }

            // Show is the auto-reset event Program creates, and each Set from a second launch
            // wakes the callback once. With executeOnlyOnce false the wait is renewed every time,
            // and Post moves ShowWindow onto the UI thread.
            if (Show is { } show)
            {
                // WaitOne would pin a thread, so the wait goes to the thread pool.
                ThreadPool.RegisterWaitForSingleObject(show,
                    (_, _) => Dispatcher.UIThread.Post(() => ShowWindow(app)),
                    null, Timeout.Infinite, false);
            }

            _ = Task.Run(LabelDocument.WarmUp);
            app.Run();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowWindow(Controller app)
    {
        // The printer list is reloaded before the window appears.
        app.LoadPrinters();
        window.Show();
        // Show alone leaves a minimized window minimized, so its state is restored before Activate
        // brings it forward.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
