// Stand-in for Windows' named event (System.Threading.EventWaitHandle with a name), which .NET
// refuses off Windows. Compiled into the program on non-Windows builds only, in the framework
// type's place. The first process to create a name owns it, by holding a lock file open, until it
// disposes it or exits; Set from any other process connects to the owner's Unix socket, and the
// owner then signals its handle. Only what Program and App call.
using System.Net.Sockets;

namespace System.Threading;

public class EventWaitHandle : WaitHandle
{
    readonly WaitHandle signal;
    readonly string socket;
    readonly FileStream? owned;
    readonly Socket? listener;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name, out bool createdNew)
    {
        signal = mode == EventResetMode.AutoReset ? new AutoResetEvent(initialState) : new ManualResetEvent(initialState);
        SafeWaitHandle = signal.SafeWaitHandle;
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "named events")).FullName;
        var file = Path.Combine(folder, string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_')));
        socket = file + ".socket";
        try
        {
            // The lock is the operating system's, so it goes with the process.
            owned = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            createdNew = false;
            return;
        }

        createdNew = true;
        File.Delete(socket);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socket));
        listener.Listen();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    (await listener.AcceptAsync()).Dispose();
                    Raise();
                }
            }
            catch (Exception) when (listener.SafeHandle.IsClosed)
            {
            }
        });
    }

    public bool Set()
    {
        if (owned is not null) return Raise();
        using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        client.Connect(new UnixDomainSocketEndPoint(socket));
        return true;
    }

    bool Raise() => signal is AutoResetEvent auto ? auto.Set() : ((ManualResetEvent)signal).Set();

    protected override void Dispose(bool explicitDisposing)
    {
        if (listener is not null)
        {
            listener.Dispose();
            File.Delete(socket);
        }

        owned?.Dispose();
        signal.Dispose();
        base.Dispose(explicitDisposing);
    }
}
