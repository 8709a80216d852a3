/* A stand-in for Windows' user32.dll under Mono: built into libuser32.so beside Phoneport.exe,
   it answers GetDpiForWindow with the X display's DPI, from the screen's pixels and millimetres. */
#include <X11/Xlib.h>

unsigned int GetDpiForWindow(void *hwnd)
{
    unsigned int dpi = 0;
    Display *d = XOpenDisplay(0);
    if (!d) return 0;
    int s = DefaultScreen(d);
    if (DisplayWidthMM(d, s) > 0) dpi = (unsigned int)(DisplayWidth(d, s) * 25.4 / DisplayWidthMM(d, s) + 0.5);
    XCloseDisplay(d);
    return dpi;
}
