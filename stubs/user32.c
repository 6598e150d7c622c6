/* Stand-in for Windows' user32.dll, for running the capture worker under Mono on an X display.
 * Built as libuser32.so beside CaptureWorker.exe; answers from the display named by DISPLAY through
 * Xlib, and draws through libgdiplus. It exports only the functions that src/Program.cs imports,
 * with the same signatures (BOOL is a 4-byte int, structs laid out as in Program.cs). */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>

#define IDC_ARROW 32512
#define CURSOR_SHOWING 1

#define MONITOR 1
#define MONITORINFOF_PRIMARY 1
#define GW_OWNER 4

typedef struct { int X, Y; } POINT;
typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int cbSize; RECT rcMonitor, rcWork; int dwFlags; } MONITORINFO;
typedef struct { int cbSize, flags; intptr_t hCursor; POINT ptScreenPos; } CURSORINFO;

/* libgdiplus's flat API, as Mono's System.Drawing calls it. */
int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipCreateSolidFill(uint32_t argb, void **brush);
int GdipFillPolygonI(void *graphics, void *brush, const POINT *points, int count, int fillMode);
int GdipDeleteBrush(void *brush);
int GdipCreatePen1(uint32_t argb, float width, int unit, void **pen);
int GdipDrawPolygonI(void *graphics, void *pen, const POINT *points, int count);
int GdipDeletePen(void *pen);

static Display *dpy;

static int Ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* X applies no DPI scaling, so its coordinates are already physical pixels: nothing changes. */
intptr_t SetThreadDpiAwarenessContext(intptr_t ctx)
{
    if (!dpy) { dpy = XOpenDisplay(NULL); XSetErrorHandler(Ignore); }
    return ctx;
}

/* The pointer is always shown, and is always the arrow. */
int GetCursorInfo(CURSORINFO *ci)
{
    Window root, child; int wx, wy; unsigned int mask;
    if (ci->cbSize != sizeof(CURSORINFO) || !XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child,
            &ci->ptScreenPos.X, &ci->ptScreenPos.Y, &wx, &wy, &mask)) return 0;
    ci->flags = CURSOR_SHOWING; ci->hCursor = IDC_ARROW;
    return 1;
}

intptr_t LoadCursor(intptr_t instance, int name) { (void)instance; return name == IDC_ARROW ? IDC_ARROW : 0; }

/* Draws a black arrow with a white edge, its tip at x,y, stretched over cx by cy pixels. Under Mono the
 * HDC is libgdiplus's Graphics, busy until released: it is released to draw on, then taken again so
 * that the caller's own ReleaseHdc still holds. */
int DrawIconEx(void *hdc, int x, int y, intptr_t icon, int cx, int cy, int step, void *brush, int flags)
{
    static const POINT arrow[] = { {0, 0}, {0, 16}, {4, 12}, {7, 18}, {9, 17}, {6, 11}, {11, 11} };
    POINT p[7]; void *fill, *pen, *g = hdc; int i, ok;
    (void)icon; (void)step; (void)brush; (void)flags;
    if (GdipReleaseDC(g, hdc)) return 0;
    for (i = 0; i < 7; i++) { p[i].X = x + arrow[i].X * (cx - 1) / 11; p[i].Y = y + arrow[i].Y * (cy - 1) / 18; }
    GdipCreateSolidFill(0xFF000000, &fill); GdipCreatePen1(0xFFFFFFFF, 1, 2 /* UnitPixel */, &pen);
    ok = !GdipFillPolygonI(g, fill, p, 7, 0) && !GdipDrawPolygonI(g, pen, p, 7);
    GdipDeleteBrush(fill); GdipDeletePen(pen);
    return !GdipGetDC(g, &hdc) && ok;
}

/* The X screen is one monitor, the primary, at 0,0. */
intptr_t MonitorFromPoint(POINT pt, int flags) { (void)pt; (void)flags; return MONITOR; }

int GetMonitorInfo(intptr_t mon, MONITORINFO *mi)
{
    RECT r = { 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
    if (mon != MONITOR) return 0;
    mi->rcMonitor = mi->rcWork = r; mi->dwFlags = MONITORINFOF_PRIMARY;
    return 1;
}

/* A window handle is an X window id. */
int IsWindow(intptr_t hwnd)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, hwnd, &a) != 0;
}

/* The window's rectangle in root coordinates. */
int GetWindowRect(intptr_t hwnd, RECT *r)
{
    XWindowAttributes a; Window child;
    if (!XGetWindowAttributes(dpy, hwnd, &a)
        || !XTranslateCoordinates(dpy, hwnd, a.root, 0, 0, &r->Left, &r->Top, &child)) return 0;
    r->Right = r->Left + a.width; r->Bottom = r->Top + a.height;
    return 1;
}

/* The class of its WM_CLASS, as UTF-16 (WM_CLASS is Latin-1); 0 where it has none. */
int GetClassName(intptr_t hwnd, uint16_t *name, int max)
{
    XClassHint h; int n = 0;
    if (max <= 0 || !XGetClassHint(dpy, hwnd, &h)) return 0;
    for (; h.res_class[n] && n < max - 1; n++) name[n] = (unsigned char)h.res_class[n];
    name[n] = 0;
    XFree(h.res_name); XFree(h.res_class);
    return n;
}

/* The owner is its WM_TRANSIENT_FOR window. */
intptr_t GetWindow(intptr_t hwnd, unsigned int cmd)
{
    Window owner;
    return cmd == GW_OWNER && XGetTransientForHint(dpy, hwnd, &owner) ? (intptr_t)owner : 0;
}

intptr_t GetParent(intptr_t hwnd)
{
    Window root, parent = 0, *children; unsigned int n;
    if (!XQueryTree(dpy, hwnd, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : (intptr_t)parent;
}

/* The window with the input focus; 0 for None and PointerRoot. */
intptr_t GetForegroundWindow(void)
{
    Window focus; int revert;
    XGetInputFocus(dpy, &focus, &revert);
    return focus == None || focus == PointerRoot ? 0 : (intptr_t)focus;
}

intptr_t MonitorFromWindow(intptr_t hwnd, int flags) { (void)hwnd; (void)flags; return MONITOR; }
