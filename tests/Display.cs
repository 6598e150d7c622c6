using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Xunit;

// The test's own connection to the X display in DISPLAY; its windows go when it is disposed. No window
// manager runs on Xvfb, so a window sits where it is made.
sealed class Display : IDisposable
{
    [DllImport("libX11")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11")] static extern int XCloseDisplay(IntPtr d);
    [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport("libX11")] static extern IntPtr XCreateSimpleWindow(IntPtr d, IntPtr parent, int x, int y, uint w, uint h, uint border, ulong borderColor, ulong background);
    [DllImport("libX11")] static extern int XMapWindow(IntPtr d, IntPtr w);
    [DllImport("libX11")] static extern int XSync(IntPtr d, bool discard);
    [DllImport("libX11")] static extern int XWarpPointer(IntPtr d, IntPtr src, IntPtr dest, int sx, int sy, uint sw, uint sh, int x, int y);
    [DllImport("libX11")] static extern int XSetClassHint(IntPtr d, IntPtr w, ref ClassHint hint);
    [DllImport("libX11")] static extern int XSetTransientForHint(IntPtr d, IntPtr w, IntPtr owner);
    [DllImport("libX11")] static extern int XSetInputFocus(IntPtr d, IntPtr w, int revertTo, IntPtr time);
    [DllImport("libX11")] static extern int XDisplayWidth(IntPtr d, int screen);
    [DllImport("libX11")] static extern int XDisplayHeight(IntPtr d, int screen);

    struct ClassHint { public string Name, Class; }

    readonly IntPtr d = XOpenDisplay(null);

    // A mapped window with a plain background of the given 0xRRGGBB colour, at x,y in its parent (the
    // root where none is given), with the WM_CLASS class cls and the WM_TRANSIENT_FOR owner where given.
    public IntPtr Window(int x, int y, int w, int h, int rgb, string cls = null, IntPtr owner = default(IntPtr), IntPtr parent = default(IntPtr))
    {
        Assert.NotEqual(IntPtr.Zero, d);
        var win = XCreateSimpleWindow(d, parent == IntPtr.Zero ? XDefaultRootWindow(d) : parent, x, y, (uint)w, (uint)h, 0, 0, (ulong)rgb);
        var hint = new ClassHint { Name = cls, Class = cls };
        if (cls != null) XSetClassHint(d, win, ref hint);
        if (owner != IntPtr.Zero) XSetTransientForHint(d, win, owner);
        XMapWindow(d, win);
        XSync(d, false);
        return win;
    }

    public Size Screen { get { return new Size(XDisplayWidth(d, 0), XDisplayHeight(d, 0)); } }

    public void Focus(IntPtr win)
    {
        XSetInputFocus(d, win, 2 /* RevertToParent */, IntPtr.Zero);
        XSync(d, false);
    }

    // Moves the pointer to x,y on the screen.
    public void Pointer(int x, int y)
    {
        XWarpPointer(d, IntPtr.Zero, XDefaultRootWindow(d), 0, 0, 0, 0, x, y);
        XSync(d, false);
    }

    // The size of the PNG at path, and the box around its pixels that differ from bg (empty where none do).
    public static Rectangle Changed(string path, int bg, out Size size)
    {
        using (var b = new Bitmap(path))
        {
            int l = int.MaxValue, t = int.MaxValue, r = -1, btm = -1;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                    if ((b.GetPixel(x, y).ToArgb() & 0xFFFFFF) != bg)
                    { l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); btm = Math.Max(btm, y); }
            size = b.Size;
            return r < 0 ? Rectangle.Empty : Rectangle.FromLTRB(l, t, r + 1, btm + 1);
        }
    }

    public void Dispose() { if (d != IntPtr.Zero) XCloseDisplay(d); }
}
