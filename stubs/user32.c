/* Stand-in for Windows' user32.dll, for running the capture worker under Mono on an X display.
 * Built as libuser32.so beside CaptureWorker.exe; answers from the display named by DISPLAY through
 * Xlib. It exports only the functions that src/Program.cs imports, with the same signatures. */
#include <X11/Xlib.h>
#include <stdint.h>

static Display *dpy;

static int Ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* X applies no DPI scaling, so its coordinates are already physical pixels: nothing changes. */
intptr_t SetThreadDpiAwarenessContext(intptr_t ctx)
{
    if (!dpy) { dpy = XOpenDisplay(NULL); XSetErrorHandler(Ignore); }
    return ctx;
}
