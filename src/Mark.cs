using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AlreVex;

/// <summary>
/// The program's mark at a given size and colour: the same shape MiniPdf.Mark draws into PDFs, a
/// filled rounded square with an open white stroked path, in a 30-unit box scaled to the size.
/// </summary>
public sealed class Mark : Control
{
    public static readonly Color Red = Color.FromRgb(229, 72, 63);
    public static readonly Color Charcoal = Color.FromRgb(34, 35, 38);

    static readonly Geometry Stroke = Geometry.Parse(
        "M8,22 L8,8 L16,8 C18.7615,8 21,10.2385 21,13 C21,15.7615 18.7615,18 16,18 L8,18");

    readonly IBrush fill;

    public Mark(double size, Color color)
    {
        Width = Height = size;
        fill = new SolidColorBrush(color);
    }

    public override void Render(DrawingContext context)
    {
        var u = Width / 30;
        using (context.PushTransform(Matrix.CreateScale(u, u)))
        {
            context.DrawRectangle(fill, null, new Rect(0, 0, 30, 30), 5, 5);
            context.DrawGeometry(null, new Pen(Brushes.White, 3, lineJoin: PenLineJoin.Round), Stroke);
        }
    }

    /// <summary>
    /// The tray's icon: the mark in red when ready, grey when not. The window's (background: true)
    /// sits on a charcoal square.
    /// </summary>
    public static WindowIcon Icon(bool ready = true, bool background = false)
    {
        const int size = 64;
        var mark = new Mark(background ? 48 : size, ready ? Red : Color.FromRgb(139, 142, 148));
        Control content = background
            ? new Border { Background = new SolidColorBrush(Charcoal), Padding = new Thickness(8), Child = mark }
            : mark;
        content.Measure(new Size(size, size));
        content.Arrange(new Rect(0, 0, size, size));
        using var bitmap = new RenderTargetBitmap(new PixelSize(size, size));
        bitmap.Render(content);
        var png = new MemoryStream();
        bitmap.Save(png, PngBitmapEncoderOptions.Default);
        png.Position = 0;
        return new WindowIcon(png);
    }
}
