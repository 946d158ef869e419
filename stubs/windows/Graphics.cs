// Stand-in for Windows' Graphics off Windows: only GetHdc and ReleaseHdc, for a page of the print
// stand-in (Printing.cs). The device handle it hands out points at the page's numbers (dots per
// inch, the physical page, its offset and printable size, all in dots) and at the file the page's
// drawing goes to, laid out as gdi32.c reads them.
using System.Runtime.InteropServices;
using System.Text;

namespace System.Drawing;

internal sealed class Graphics(int[] device, string file)
{
    public nint GetHdc()
    {
        var path = Encoding.UTF8.GetBytes(file + "\0");
        var hdc = Marshal.AllocHGlobal(device.Length * 4 + 4096);
        Marshal.Copy(device, 0, hdc, device.Length);
        Marshal.Copy(path, 0, hdc + device.Length * 4, Math.Min(path.Length, 4096));
        return hdc;
    }

    public void ReleaseHdc(nint hdc) => Marshal.FreeHGlobal(hdc);
}
