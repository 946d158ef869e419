using Avalonia;

namespace AlreVex;

/// <summary>Avalonia wiring: a background process with a window on demand.</summary>
public sealed partial class App : Application
{
    /// <summary>Signalled by a second launch to raise the window.</summary>
    public static System.Threading.EventWaitHandle? Show;

    /// <summary>Launched at login: start without showing a window.</summary>
    public static bool Background;
}
