/*
 * Builds the set-up window in code and keeps it in step with a Controller. The constructor lays
 * out a dark header with a printer slot, then a status line, a notice, and cards for connecting,
 * test printing and settings. It wires each control to a Controller call. Every Changed event
 * reruns Update, which recomputes text, visibility and enablement from the controller's state.
 * While Update writes to controls the updating flag is set, so the selection and toggle handlers
 * do not send those writes back. UpdatePaper slides a white label out of the slot when a new
 * printed record arrives.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreVex;

/// <summary>The set-up window.</summary>
public sealed class MainWindow : Window
{
    // One printed label: a white paper that slides out of the printer slot,
    // and the words that describe whatever came out.
    const double PaperHeight = 74;

    /// <summary>
    /// Translucent grey shared by card borders and divider lines.
    /// </summary>
    static readonly IBrush Faint = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));

    readonly Controller app;
    readonly TextBlock branch;
    readonly StackPanel printerSlot = new();
    readonly Border paper;
    readonly TextBlock order;
    readonly TextBlock outcome;
    readonly Control paperMark;
    readonly Avalonia.Controls.Shapes.Ellipse dot;
    readonly TextBlock statusTitle;
    readonly TextBlock statusDetail;
    readonly TextBlock message;
    readonly Border notice;
    readonly TextBox code;
    readonly Button connect;
    readonly Border connectCard;
    readonly TextBlock testQuestion;
    readonly TextBlock testHelp;
    readonly Button confirm;
    readonly Button print;
    readonly Border testCard;
    readonly ComboBox printers;
    readonly TextBlock paperNote;
    readonly ToggleSwitch auto;
    readonly ToggleSwitch login;
    readonly Border settingsCard;
    readonly Button printAgain;
    readonly Button disconnect;
    readonly Grid footer;
    /// <summary>
    /// True only while Update runs. The printer and switch handlers check it so that values set
    /// from the Controller are not sent back to it.
    /// </summary>
    bool updating;
    /// <summary>
    /// The printed record the paper last showed. It is compared by reference, so the slide plays
    /// once per new record.
    /// </summary>
    Printed? shown;

    public MainWindow(Controller app)
    {
        this.app = app;
        Title = "DrariRo Print"; Icon = Mark.Icon(background: true);
        Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        branch = Words("", 13, Brushes.White, opacity: .72);
        order = Words("", 17, Brushes.Black, FontWeight.Bold);
        outcome = Words("", 12, Brushes.Black);
        StackPanel paperText = Stack(3, order, outcome);
        paperText.VerticalAlignment = VerticalAlignment.Center;
        // The order stays on one line and is trimmed with an ellipsis, because the paper has a
        // fixed PaperHeight.
        order.TextWrapping = TextWrapping.NoWrap;
        order.TextTrimming = TextTrimming.CharacterEllipsis;
        paperMark = new Mark(28, Colors.Black);
        paper = new Border
        {
            Width = 292, Height = PaperHeight, Padding = new(18, 0),
            Background = Brushes.White,
            Child = Columns("*,Auto", paperText, paperMark)
        };

        // A 9-pixel dark-to-clear gradient over the top of the paper reads as the slot's shadow.
        // It ignores hit tests so it never blocks the paper.
        Border mask = new()
        {
            Width = 292, Height = 9, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(72, 0, 0, 0), 0), new GradientStop(Colors.Transparent, 1) }
            }
        };
        // The dark bar is 316 wide, 24 more than the 292-wide paper, so 12 pixels show on each
        // side as the slot's lip.
        printerSlot.Children.Add(new Border
        {
            Width = 316, Height = 8, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(15, 15, 15))
        });
        // The panel is exactly one paper tall and clips its children. A paper moved up by
        // PaperHeight is therefore fully hidden inside the slot.
        printerSlot.Children.Add(new Panel
        {
            Height = PaperHeight, ClipToBounds = true, Children = { paper, mask }
        });
        StackPanel intro = Stack(2, Words("DrariRo Print", 19, Brushes.White, FontWeight.SemiBold), branch);
        intro.VerticalAlignment = VerticalAlignment.Center;
        intro.Margin = new(14, 0, 0, 0);
        Grid statusBar = Columns("Auto,*", new Mark(46, Mark.Red), intro);
        statusBar.Margin = new Thickness(24, 22, 24, 20);
        Border top = new()
        {
            Background = new SolidColorBrush(Mark.Charcoal),
            Child = Stack(0, statusBar, printerSlot)
        };

        statusTitle = Words("", 15, weight: FontWeight.SemiBold);
        statusDetail = Words("", 13, opacity: .75);
        // Polite live settings let screen readers announce new status and message text without
        // interrupting.
        AutomationProperties.SetLiveSetting(statusTitle, AutomationLiveSetting.Polite);
        dot = new Avalonia.Controls.Shapes.Ellipse { Width = 12, Height = 12, Margin = new(5, 4, 5, 0), VerticalAlignment = VerticalAlignment.Top };
        message = Words("", 13);
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        notice = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(46, 242, 140, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = message
        };

        code = new TextBox { PlaceholderText = "XXXX-XXXX", MaxLength = 20, FontSize = 20, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(code, "Connection code");
        connect = new Button { IsDefault = true, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
        connectCard = Card(
            Words("In Shopify, open DrariRo, then Settings and Auto-Print. Choose Get Connection Code and enter the code here.", 13),
            Columns("*,Auto", code, connect));

        testQuestion = Words("", 13, weight: FontWeight.Medium);
        testHelp = Words("", 12, opacity: .75);
        confirm = new Button { Content = "Yes, It Looks Right" };
        print = new Button();
        testCard = Card(testQuestion,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { confirm, print } }, testHelp);

        printers = new ComboBox { Width = 210, PlaceholderText = "Choose…" };
        AutomationProperties.SetName(printers, "Label printer");
        paperNote = Words("", 12);
        auto = Switch("Print new labels automatically");
        login = Switch("Open when I log in");
        settingsCard = Card(
            Row("Label printer", printers), paperNote, Line(),
            Row("Print new labels automatically", auto), Line(),
            Row("Open when I log in", login));

        printAgain = new Button { Content = "Print Test Label" };
        disconnect = new Button { Content = "Disconnect", HorizontalAlignment = HorizontalAlignment.Right };
        footer = Columns("Auto,*", printAgain, disconnect);

        StackPanel body = Stack(16, Columns("Auto,*", dot, StatusText()), notice, connectCard, testCard, settingsCard, footer);
        body.Margin = new Thickness(20);
        Content = Stack(0, top, body);

        // Connect is enabled only when no attempt is running and the code looks complete. Update
        // applies the same test.
        code.TextChanged += (_, _) => connect.IsEnabled = !app.Connecting && Controller.CodeLooksComplete(code.Text);
        // The box is cleared only when the attempt ends connected, so a failed code stays for
        // correction. A null Text is sent as an empty string.
        connect.Click += async (_, _) => { await app.Connect(code.Text ?? ""); if (app.Connected) code.Text = ""; };
        print.Click += async (_, _) => await app.PrintTest();
        printAgain.Click += async (_, _) => await app.PrintTest();
        confirm.Click += (_, _) => app.ConfirmTest();
        disconnect.Click += async (_, _) => await app.Disconnect();
        // These handlers do nothing while updating is set. The printer list also ignores a cleared
        // selection, because SelectedItem is then not a string.
        printers.SelectionChanged += (_, _) => { if (!updating && printers.SelectedItem is string chosen) app.ChoosePrinter(chosen); };
        auto.IsCheckedChanged += (_, _) => { if (!updating) app.SetAuto(auto.IsChecked == true); };
        login.IsCheckedChanged += (_, _) => { if (!updating) app.SetOpensAtLogin(login.IsChecked == true); };
        // Update runs once here for the starting state, then on every Changed.
        app.Changed += Update;
        Update();
    }

    StackPanel StatusText()
    {
        StackPanel panel = Stack(2, statusTitle, statusDetail);
        panel.Margin = new Thickness(10, 0, 0, 0);
        return panel;
    }

    void Update()
    {
        updating = true;
        try
        {
            bool paired = app.Connected;
            branch.Text = app.Branch;
            // The branch line shows only when paired and the branch name is not empty.
            branch.IsVisible = paired && app.Branch.Length > 0;
            printerSlot.IsVisible = paired;
            UpdatePaper();
            (string status, string detail, Tone tone) = app.Status;
            statusTitle.Text = status; statusDetail.Text = detail;
            // Good is green, Bad is orange, and any other tone is grey.
            dot.Fill = new SolidColorBrush(tone switch
            {
                Tone.Good => Color.FromRgb(22, 163, 74),
                Tone.Bad => Color.FromRgb(232, 122, 0),
                _ => Color.FromRgb(139, 142, 148)
            });
            message.Text = app.Message;
            notice.IsVisible = app.Message.Length > 0;

            connectCard.IsVisible = !paired;
            connect.Content = app.Connecting ? "Connecting…" : "Connect";
            connect.IsEnabled = !app.Connecting && Controller.CodeLooksComplete(code.Text);

            // The test card appears once a printer is found and stays until the test is confirmed.
            testCard.IsVisible = paired && app.PrinterFound && !app.Confirmed;
            bool a4 = app.Paper == Paper.A4;
            string unit = a4 ? "page" : "label";
            // Before a test the card asks for paper to be loaded, and after one it asks whether
            // the outer box printed whole. A4 changes "label" to "page" and "4x6 labels" to "A4
            // paper".
            testQuestion.Text = app.Tested
                ? $"Did all four sides of the outer box print on one {unit}?"
                : $"Load {(a4 ? "A4 paper" : "4x6 labels")}, then print a test label.";
            testHelp.Text = $"If not, check that {(a4 ? "A4 paper is" : "4x6 labels are")} loaded, then print it again.";
            confirm.IsVisible = testHelp.IsVisible = app.Tested;
            // Printing takes priority over Tested in the button text, and both print buttons are
            // disabled while printing.
            print.Content = app.Printing ? "Printing…" : app.Tested ? "Print Again" : "Print Test Label";
            print.IsEnabled = printAgain.IsEnabled = !app.Printing;
            (app.Tested ? confirm : print).Classes.Set("accent", true);
            (app.Tested ? print : confirm).Classes.Set("accent", false);
            // Connect always carries the accent class. The two lines above give it to confirm once
            // a test has printed, and to print before that.
            connect.Classes.Set("accent", true);

            settingsCard.IsVisible = footer.IsVisible = paired;
            // Re-list only when the set of printers actually changes, so the
            // pop-up stays open while the list is open.
            IReadOnlyList<string> listed = app.Printer.Length == 0 || app.Printers.Contains(app.Printer)
                ? app.Printers : new[] { app.Printer }.Concat(app.Printers).ToArray();
            // A saved printer missing from the system list goes first so it stays selectable. For
            // example, Printers [A, B] with Printer C gives [C, A, B], while an empty Printer
            // gives [A, B].
            if (printers.ItemsSource is not IEnumerable<string> current || !current.SequenceEqual(listed))
                printers.ItemsSource = listed.ToList();
            // An empty Printer clears the selection, so the placeholder shows.
            printers.SelectedItem = app.Printer.Length == 0 ? null : app.Printer;
            paperNote.Text = app.Unsupported
                ? $"This printer doesn't list {Papers.Name(app.Paper)} paper, the Label Size in DrariRo Settings. Choose another printer, or change the Label Size."
                : $"Labels print at the Label Size in DrariRo Settings: {Papers.Name(app.Paper)}.";
            // Unsupported paper makes the note fully opaque and red. Otherwise it fades to .75,
            // and ClearValue hands its colour back to the theme.
            paperNote.Opacity = app.Unsupported ? 1 : .75;
            if (app.Unsupported)
                paperNote.Foreground = new SolidColorBrush(Mark.Red);
            else
                paperNote.ClearValue(TextBlock.ForegroundProperty);
            auto.IsChecked = app.Auto;
            // Automatic printing and the footer's test button both need a found printer and a
            // confirmed test.
            auto.IsEnabled = app.PrinterFound && app.Confirmed;
            login.IsChecked = app.OpensAtLogin;
            printAgain.IsVisible = app.PrinterFound && app.Confirmed;
        }
        finally { updating = false; }
    }

    void UpdatePaper()
    {
        Printed? latest = app.Printed;
        // Text and colours refresh on every Update. The slide below runs only when Printed is a
        // different object from the one shown.
        order.Text = latest?.Order ?? "No labels yet";
        outcome.Text = latest == null ? "The latest label will show here."
            : latest.Sent ? $"Sent to the printer at {latest.Time:t}" : "Needs checking";
        outcome.Foreground = new SolidColorBrush(latest is { Sent: false } ? Mark.Red : Color.FromRgb(89, 89, 89));
        paperMark.Opacity = latest == null ? .25 : 1;
        if (ReferenceEquals(latest, shown)) return;
        // shown is updated before the visibility and animation checks, so a label that arrives
        // while hidden, or with animations off, never slides later.
        shown = latest;
        if (latest == null || !app.Animations || !IsVisible) return;
        // Transitions are cleared first so the jump to one paper height up is instant, leaving the
        // paper hidden inside the clipped panel.
        paper.Transitions = null;
        paper.RenderTransform = TransformOperations.Parse($"translateY(-{PaperHeight}px)");
        // Let Avalonia settle the instant position, then glide out.
        Dispatcher.UIThread.Post(() =>
        {
            // The transition is attached only now, so only the move back to zero is animated, over
            // 0.9 seconds with an ease-out curve.
            paper.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromSeconds(.9),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            };
            paper.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A null colour leaves Foreground unset so the theme's colour applies. Every block wraps
    /// unless the caller changes it.
    /// </summary>
    static TextBlock Words(string text, double size, IBrush? colour = null, FontWeight weight = FontWeight.Normal, double opacity = 1)
    {
        TextBlock block = new()
        {
            Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap,
            Opacity = opacity
        };
        if (colour != null) block.Foreground = colour;
        return block;
    }

    static StackPanel Stack(double spacing, params Control[] children)
    {
        StackPanel panel = new() { Spacing = spacing }; panel.Children.AddRange(children); return panel;
    }

    static Grid Columns(string widths, params Control[] children)
    {
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(widths) };
        // Child i goes into column i in the order given. widths uses Avalonia grid syntax, so
        // "*,Auto" means one filling column and one sized to content.
        for (int i = 0; i < children.Length; i++) { Grid.SetColumn(children[i], i); grid.Children.Add(children[i]); }
        return grid;
    }

    /// <summary>
    /// The title fills the left column and the control sits right-aligned in the Auto column.
    /// </summary>
    static Grid Row(string title, Control control)
    {
        TextBlock label = Words(title, 13);
        label.VerticalAlignment = VerticalAlignment.Center;
        control.HorizontalAlignment = HorizontalAlignment.Right;
        return Columns("*,Auto", label, control);
    }

    static ToggleSwitch Switch(string name)
    {
        // Empty on and off content and a zero MinWidth leave only the switch. The automation name
        // gives screen readers the same text as the Row label beside it.
        ToggleSwitch toggle = new() { OnContent = null, OffContent = null, MinWidth = 0 };
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }

    static Border Line() => new() { Height = 1, Background = Faint };

    /// <summary>
    /// A faint grey panel with a 1-pixel border, rounded by 10, spacing its children 12 apart.
    /// </summary>
    static Border Card(params Control[] children) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(12, 128, 128, 128)),
        BorderBrush = Faint, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
        Child = Stack(12, children)
    };
}
