/*
 * Stand-in for shcore.dll's GetDpiForMonitor, for Linux under X11: the DPI of the X screen,
 * from its size in pixels and in millimetres (what Xvfb's -dpi sets).
 */
#include <math.h>
#include <stdint.h>
#include <X11/Xlib.h>

int32_t GetDpiForMonitor(intptr_t monitor, int type, unsigned *dpiX, unsigned *dpiY)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return (int32_t)0x80004005;  /* E_FAIL */
    int s = DefaultScreen(d);
    *dpiX = (unsigned)lround(DisplayWidth(d, s) * 25.4 / DisplayWidthMM(d, s));
    *dpiY = (unsigned)lround(DisplayHeight(d, s) * 25.4 / DisplayHeightMM(d, s));
    XCloseDisplay(d);
    return 0;
}
