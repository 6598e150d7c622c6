/*
 * Runs a single-threaded capture loop: Main reads newline-delimited JSON requests, dispatches on
 * "cmd" to one handler, and writes that handler's one-line reply to stdout. Most handlers work out
 * a rectangle in physical pixels, copy it off the screen with Grab, optionally stamp the mouse
 * pointer using Cursor and DrawPointer, and save a PNG to the request's "path". The accessors I,
 * L, F, B and S read typed values from the deserialized dictionary, either applying defaults or
 * throwing. Any exception becomes an "ERROR:" reply, and diagnostics go to stderr through Log so
 * stdout holds only replies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

// NotAVI persistent capture worker.
//
// Reads one JSON command per line from stdin and writes one reply line to
// stdout. The worker is started once and reused for every shot.
//   - Monitor bounds are returned in physical pixels and GDI captures physical
//     pixels, so mixed-DPI corrections remain symmetric.

internal static class CaptureWorker
{
    /// <summary>
    /// Invariant culture for parsing request numbers and formatting reply numbers, so a locale with
    /// comma decimals cannot change either.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Cursor compares the returned flags for equality with this value, so any other flag
    /// combination counts as no visible cursor.
    /// </summary>
    const int CURSOR_SHOWING = 0x00000001;
    const int IDC_ARROW = 32512;
    const int DI_NORMAL = 0x0003;

    /// <summary>
    /// Affects only the calling thread; every handler runs on the Main thread after this is set.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);

    [DllImport("user32.dll")]
    static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    static extern bool DrawIconEx(IntPtr hDC, int x, int y, IntPtr hIcon,
        int cx, int cy, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

    [DllImport("user32.dll")]
    static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

    /// <summary>
    /// The MONITOR_DEFAULTTO values pick which monitor comes back when the point or window lies on
    /// none.
    /// </summary>
    const uint GW_OWNER = 4;
    const int MONITOR_DEFAULTTONEAREST = 2;
    const int MONITOR_DEFAULTTOPRIMARY = 1;

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(POINT pt, int flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO mi);

    /// <summary>
    /// Returns an HRESULT; FrameRect treats zero as success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);

    /// <summary>
    /// Mirrors the Win32 layout; cbSize must be set before the call or the API rejects the struct.
    /// </summary>
    struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    struct POINT
    {
        public int X;
        public int Y;
    }

    struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returns d for an absent key or a JSON null; a value Convert cannot turn into an int throws,
    /// and Main reports it as an ERROR reply.
    /// </summary>
    static int I(Dictionary<string, object> c, string k, int d)
    {
        object v;
        if (!c.TryGetValue(k, out v) || v == null) return d;
        return Convert.ToInt32(v, Inv);
    }
    /// <summary>
    /// No default: a missing key throws KeyNotFoundException. Used for window handles, which are
    /// read as 64-bit values.
    /// </summary>
    static long L(Dictionary<string, object> c, string k)
    {
        return Convert.ToInt64(c[k], Inv);
    }
    static float F(Dictionary<string, object> c, string k, float d)
    {
        object v;
        if (!c.TryGetValue(k, out v) || v == null) return d;
        return Convert.ToSingle(v, Inv);
    }
    /// <summary>
    /// True only for an actual JSON boolean true; a string "true" or the number 1 yields false.
    /// </summary>
    static bool B(Dictionary<string, object> c, string k)
    {
        object v; return c.TryGetValue(k, out v) && v is bool && (bool)v;
    }
    /// <summary>
    /// Each handler calls this only at Save time, so a missing or empty path throws after the
    /// screen has already been grabbed.
    /// </summary>
    static string S(Dictionary<string, object> c, string k)
    {
        object v;
        if (!c.TryGetValue(k, out v) || !(v is string) || ((string)v).Length == 0)
            throw new ArgumentException("missing " + k);
        return (string)v;
    }

    static void Log(string s)
    {
        Console.Error.WriteLine(s);
        Console.Error.Flush();
    }

    /// <summary>
    /// Reports true only when GetCursorInfo succeeds and the cursor is showing; otherwise icon is
    /// the stock arrow. x and y are taken from ci in both cases, and callers that get false replace
    /// them with request coordinates.
    /// </summary>
    static bool Cursor(out IntPtr icon, out int x, out int y)
    {
        var ci = new CURSORINFO();
        ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
        bool have = GetCursorInfo(ref ci) && ci.flags == CURSOR_SHOWING;
        icon = have ? ci.hCursor : LoadCursor(IntPtr.Zero, IDC_ARROW);
        x = ci.ptScreenPos.X; y = ci.ptScreenPos.Y;
        return have;
    }

    static void DrawPointer(Bitmap bmp, IntPtr icon, int bx, int by, float sf)
    {
        // bx, by become the icon's top-left corner in bitmap space; an offset outside the bitmap
        // skips drawing entirely. Example: sf 1.5 draws 48 px, sf 0.25 gives 8 and is raised to
        // 16.
        if (icon == IntPtr.Zero || bx < 0 || by < 0 || bx >= bmp.Width || by >= bmp.Height) return;

        // Draw at 32 px scaled by the display scale factor, never below 16 px.
        int sz = Math.Max(16, (int)(32f * sf));
        using (var g = Graphics.FromImage(bmp))
        {
            // GetHdc locks the Graphics for raw GDI use; ReleaseHdc must run before the Graphics
            // is disposed.
            IntPtr hdc = g.GetHdc();
            DrawIconEx(hdc, bx, by, icon, sz, sz, 0, IntPtr.Zero, DI_NORMAL);
            g.ReleaseHdc(hdc);
        }
    }

    /// <summary>
    /// The caller owns the returned bitmap and must dispose it; a zero or negative w or h makes the
    /// Bitmap constructor throw.
    /// </summary>
    static Bitmap Grab(int x, int y, int w, int h)
    {
        var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(x, y, 0, 0, new Size(w, h));
        return bmp;
    }

    // Debug-only overlay: draws a semi-transparent black filled rectangle in
    // the top-left corner of the captured bitmap with the given lines as
    // yellow monospace text.  Shows which coordinate space the capture
    // actually used.
    static void DebugOverlay(Bitmap bmp, string[] lines)
    {
        // Any failure while drawing the overlay is swallowed so it can never fail the capture
        // itself.
        try
        {
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Courier New", 12f))
            using (var bg = new SolidBrush(Color.FromArgb(210, 0, 0, 0)))
            using (var fg = new SolidBrush(Color.Yellow))
            {
                float maxW = 0f;
                foreach (var line in lines) maxW = Math.Max(maxW, g.MeasureString(line, font).Width);
                float lineH = 18f;
                // Example: four lines give 4 × 18 + 12 = 84 px of height, and the width is padded
                // by 6 px on each side.
                float boxW = maxW + 12, boxH = lines.Length * lineH + 12;
                g.FillRectangle(bg, 0, 0, boxW, boxH);
                float ty = 6;
                foreach (var line in lines)
                {
                    g.DrawString(line, font, fg, 6, ty);
                    ty += lineH;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts from GetWindowRect and switches to the DWM frame rectangle only when that query
    /// succeeds and has a positive width and height.
    /// </summary>
    static RECT FrameRect(IntPtr hwnd)
    {
        RECT fb;
        GetWindowRect(hwnd, out fb);
        RECT vr;
        bool vok = DwmGetWindowAttribute(hwnd, 9, out vr,
            Marshal.SizeOf(typeof(RECT))) == 0;
        if (!vok || vr.Right - vr.Left <= 0 || vr.Bottom - vr.Top <= 0) return fb;
        return vr;
    }

    /// <summary>
    /// Captures exactly the rectangle the request gives. The pointer is drawn at the request's cx,
    /// cy rather than the live position, using the current cursor icon or the arrow. Example: cx
    /// 500 with x 200 draws at column 300.
    /// </summary>
    static string Screen(Dictionary<string, object> c)
    {
        int x = I(c, "x", 0), y = I(c, "y", 0), w = I(c, "w", 0), h = I(c, "h", 0);
        int cx = I(c, "cx", -1), cy = I(c, "cy", -1);
        float sf = F(c, "sf", 1f);
        using (var bmp = Grab(x, y, w, h))
        {
            if (cx != -1 && cy != -1)
            {
                IntPtr icon; int sx, sy;
                Cursor(out icon, out sx, out sy);
                DrawPointer(bmp, icon, cx - x, cy - y, sf);
            }
            if (B(c, "debug"))
            {
                // cx_log and cy_log appear only in this text; they do not affect the capture.
                DebugOverlay(bmp, new string[] {
                    "[NOTAVI DEBUG -- FULLSCREEN CAPTURE]",
                    $"Cursor logical  : ({I(c, "cx_log", -1)}, {I(c, "cy_log", -1)})  scaleFactor={sf.ToString(Inv)}",
                    $"Cursor physical : ({cx}, {cy})",
                    $"Display physical: x={x}  y={y}  w={w}  h={h}",
                });
            }
            bmp.Save(S(c, "path"), ImageFormat.Png);
        }
        return "OK";
    }

    /// <summary>
    /// Picks the monitor under the live cursor, or under the request's cx, cy when no cursor is
    /// showing, and captures that whole monitor. Example: hidden cursor and cx -1 put the anchor at
    /// (0,0) with the default-to-primary flag, so the primary monitor is captured without a
    /// pointer.
    /// </summary>
    static string ScreenMonitor(Dictionary<string, object> c)
    {
        int cxA = I(c, "cx", -1), cyA = I(c, "cy", -1);
        float sf = F(c, "sf", 1f);

        IntPtr icon; int ix, iy;
        bool realCursor = Cursor(out icon, out ix, out iy);
        bool anchorUsable = realCursor;
        if (!realCursor)
        {
            ix = cxA; iy = cyA;
            anchorUsable = cxA != -1 && cyA != -1;
        }
        var anchor = new POINT { X = anchorUsable ? ix : 0, Y = anchorUsable ? iy : 0 };
        IntPtr hMon = MonitorFromPoint(anchor, anchorUsable
            ? MONITOR_DEFAULTTONEAREST : MONITOR_DEFAULTTOPRIMARY);

        var mi = new MONITORINFO();
        mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        if (!GetMonitorInfo(hMon, ref mi)) throw new Exception("GetMonitorInfo failed");

        // rcMonitor is the full monitor area, so the taskbar region is included.
        int sx = mi.rcMonitor.Left, sy = mi.rcMonitor.Top;
        int sw = mi.rcMonitor.Right - sx, sh = mi.rcMonitor.Bottom - sy;
        if (sw <= 0 || sh <= 0) throw new Exception("Monitor has zero size");

        using (var bmp = Grab(sx, sy, sw, sh))
        {
            if (anchorUsable) DrawPointer(bmp, icon, ix - sx, iy - sy, sf);
            bmp.Save(S(c, "path"), ImageFormat.Png);
        }

        Log("[screen_monitor] monitor=(" + sx + "," + sy + "," + sw + "," + sh
            + ") cursorPhys=(" + ix + "," + iy + ") path=" + (realCursor ? "real" : "fallback-arrow"));
        // Reply: monitor x, y, width, height, then the cursor position used; with no usable anchor
        // the cursor values can be -1.
        return "OK " + sx + " " + sy + " " + sw + " " + sh + " " + ix + " " + iy;
    }


    /// <summary>
    /// Captures one window by its handle. Popup menus and ComboLBox windows are widened to cover
    /// their owner as well, and the result is clipped to the monitor nearest the window. The reply
    /// gives the cursor position as fractions of the captured area.
    /// </summary>
    static string WindowRect(Dictionary<string, object> c)
    {
        IntPtr hwnd = new IntPtr(L(c, "hwnd"));
        int cxA = I(c, "cx", -1), cyA = I(c, "cy", -1);
        float sf = F(c, "sf", 1f);
            if (!IsWindow(hwnd))
                throw new Exception("Invalid window handle " + hwnd.ToInt64());

            // Prefer the DWM visible frame bounds over GetWindowRect.
            RECT fb = FrameRect(hwnd);
            // The class name decides the popup handling below; a longer name is cut to the
            // 256-character buffer.
            var cls = new StringBuilder(256); GetClassName(hwnd, cls, cls.Capacity);
            string wcls = cls.ToString();
            // The owner is preferred; the parent is tried only when there is no owner.
            IntPtr owner = GetWindow(hwnd, GW_OWNER);
            if (owner == IntPtr.Zero) owner = GetParent(hwnd);
            bool menu = wcls == "#32768";
            // A popup menu (#32768) without owner or parent: use the current
            // foreground window as its owner.
            if (menu && owner == IntPtr.Zero)
            {
                IntPtr fg = GetForegroundWindow();
                if (fg != IntPtr.Zero && fg != hwnd && IsWindow(fg))
                    owner = fg;
            }
            // The union is the smallest rectangle covering both the popup and its owner's frame.
            bool popupOverlay = menu || wcls == "ComboLBox";
            bool union = false;
            if (popupOverlay && owner != IntPtr.Zero && IsWindow(owner))
            {
                union = true;
                RECT ob = FrameRect(owner);
                fb = new RECT
                {
                    Left = Math.Min(fb.Left, ob.Left),
                    Top = Math.Min(fb.Top, ob.Top),
                    Right = Math.Max(fb.Right, ob.Right),
                    Bottom = Math.Max(fb.Bottom, ob.Bottom)
                };
            }
            // Clipping uses the monitor nearest the popup, not the owner. Example: a union of
            // (-100,50)-(900,700) on a monitor at (0,0)-(1920,1080) becomes (0,50)-(900,700), so w
            // is 900.
            IntPtr mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (mon != IntPtr.Zero)
            {
                var info = new MONITORINFO();
                info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (GetMonitorInfo(mon, ref info))
                {
                    fb.Left = Math.Max(fb.Left, info.rcMonitor.Left);
                    fb.Top = Math.Max(fb.Top, info.rcMonitor.Top);
                    fb.Right = Math.Min(fb.Right, info.rcMonitor.Right);
                    fb.Bottom = Math.Min(fb.Bottom, info.rcMonitor.Bottom);
                }
            }

            int w = fb.Right - fb.Left, h = fb.Bottom - fb.Top;
            // Also reached when the window lies completely outside its nearest monitor, since
            // clipping then inverts the edges.
            if (w <= 0 || h <= 0) throw new Exception("Window has zero size");

            IntPtr icon; int cx, cy;
            bool realCursor = Cursor(out icon, out cx, out cy);
            bool useCursor = realCursor;
            // Falls back to the request's coordinates, and draws a pointer only when both are
            // given.
            if (!useCursor) { cx = cxA; cy = cyA; useCursor = (cxA != -1 && cyA != -1); }

            using (var bmp = Grab(fb.Left, fb.Top, w, h))
            {
                if (useCursor) DrawPointer(bmp, icon, cx - fb.Left, cy - fb.Top, sf);
                bmp.Save(S(c, "path"), ImageFormat.Png);
            }

            // Example: cx 550, Left 100, w 900 gives 0.5. Values are clamped to 0..1, so a cursor
            // off the window, or -1 when unknown, reports an edge.
            double fx = w > 0 ? (double)(cx - fb.Left) / w : 0.5;
            double fy = h > 0 ? (double)(cy - fb.Top) / h : 0.5;
            fx = Math.Max(0, Math.Min(1, fx)); fy = Math.Max(0, Math.Min(1, fy));

            Log("[window_rect] class=" + wcls + " menu=" + menu + " popupOverlay=" + popupOverlay
                + " union=" + union + " owner=" + owner.ToInt64() + " rect=(" + fb.Left
                + "," + fb.Top + "," + w + "," + h + ") cursorPhys=(" + cx + "," + cy
                + ") cursorPath=" + (realCursor ? "real" : "fallback-arrow"));
            // Reply: fx and fy with invariant decimals, then the captured width and height.
            return "OK " + fx.ToString(Inv) + " " + fy.ToString(Inv) + " " + w + " " + h;
    }
    
    /// <summary>
    /// Captures nothing: it returns the unclipped frame rectangle with no popup union, plus the
    /// live cursor position or the request's cx, cy, which are -1 when absent.
    /// </summary>
    static string WindowBounds(Dictionary<string, object> c)
    {
        IntPtr hwnd = new IntPtr(L(c, "hwnd"));
        if (!IsWindow(hwnd))
            throw new Exception("Invalid window handle " + hwnd.ToInt64());

        RECT vr = FrameRect(hwnd);
        IntPtr icon; int cx, cy;
        if (!Cursor(out icon, out cx, out cy)) { cx = I(c, "cx", -1); cy = I(c, "cy", -1); }
        return "OK " + vr.Left + " " + vr.Top + " " + (vr.Right - vr.Left) + " " + (vr.Bottom - vr.Top) + " " + cx + " " + cy;
    }

    /// <summary>
    /// Rejects a non-positive size before grabbing. The pointer is drawn only when both cx and cy
    /// are present and non-null, at their offset from the selection's origin.
    /// </summary>
    static string Selection(Dictionary<string, object> c)
    {
        int x = I(c, "x", 0), y = I(c, "y", 0), w = I(c, "w", 0), h = I(c, "h", 0);
        if (w <= 0 || h <= 0) throw new Exception("Selection has zero size");
        using (var bmp = Grab(x, y, w, h))
        {
            if (c.ContainsKey("cx") && c.ContainsKey("cy") && c["cx"] != null && c["cy"] != null)
            {
                IntPtr icon; int bx, by;
                Cursor(out icon, out bx, out by);
                DrawPointer(bmp, icon, I(c, "cx", 0) - x, I(c, "cy", 0) - y, F(c, "sf", 1f));
            }
            bmp.Save(S(c, "path"), ImageFormat.Png);
        }
        return "OK";
    }

    static int Main()
    {
        // Per-monitor DPI awareness (v2), so window, monitor and capture
        // coordinates are all physical pixels.
        SetThreadDpiAwarenessContext(new IntPtr(-4));

        // UTF-8 without a byte order mark, so the READY line is not prefixed with stray bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var ser = new JavaScriptSerializer();

        // Sent once before any request is read; the reader can wait for it before sending
        // commands.
        Console.Out.WriteLine("READY");
        Console.Out.Flush();

        string line;
        // ReadLine returns null when stdin closes, which ends the loop and the process with exit
        // code 0.
        while ((line = stdin.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            string reply;
            try
            {
                var req = ser.Deserialize<Dictionary<string, object>>(line);
                // A missing or non-string cmd falls through to the unknown-command reply.
                object cmd; req.TryGetValue("cmd", out cmd);
                switch (cmd as string)
                {
                    case "screen": reply = Screen(req); break;
                    case "screen_monitor": reply = ScreenMonitor(req); break;
                    case "window_rect": reply = WindowRect(req); break;
                    case "window_bounds": reply = WindowBounds(req); break;
                    case "selection": reply = Selection(req); break;
                    default: reply = "ERROR: unknown command"; break;
                }
            }
            catch (Exception ex)
            {
                // Newlines are flattened so each request, whether it succeeds or fails, produces
                // exactly one reply line.
                reply = "ERROR: " + ex.Message.Replace('\r', ' ').Replace('\n', ' ');
            }
            // Flushed after each reply so a reader waiting line by line gets it at once.
            Console.Out.WriteLine(reply);
            Console.Out.Flush();
        }
        return 0;
    }
}
