/* Stand-in for Windows' dwmapi.dll, for running the capture worker under Mono on an X display. Built
 * as libdwmapi.so beside CaptureWorker.exe, on top of the user32.dll stand-in (libuser32.so). X draws
 * no frame of its own, so the extended frame bounds are the window's rectangle. */
#include <stdint.h>

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define E_INVALIDARG ((int)0x80070057)

typedef struct { int Left, Top, Right, Bottom; } RECT;

int GetWindowRect(intptr_t hwnd, RECT *r);

int DwmGetWindowAttribute(intptr_t hwnd, int attr, RECT *value, int size)
{
    return attr == DWMWA_EXTENDED_FRAME_BOUNDS && size == sizeof(RECT) && GetWindowRect(hwnd, value) ? 0 : E_INVALIDARG;
}
