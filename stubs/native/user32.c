/*
 * Stand-in for the parts of user32.dll the bar calls, for Linux under X11. SetWindowPos moves and
 * stacks the form's top-level X window; RegisterWindowMessage hands out ids from 0xC000 up, one
 * per name; MonitorFromRect knows the one X screen; DestroyIcon and SendMessage do nothing.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_BOTTOM ((intptr_t)1)

/* Window names arrive as UTF-16, as Windows' W functions take them. */
static uint16_t **names;
static unsigned count;

static size_t utf16len(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

unsigned RegisterWindowMessageW(const uint16_t *name)
{
    size_t len = utf16len(name);
    for (unsigned i = 0; i < count; i++)
        if (utf16len(names[i]) == len && memcmp(names[i], name, len * 2) == 0) return 0xC000 + i;
    uint16_t **grown = realloc(names, (count + 1) * sizeof *names);
    if (!grown) return 0;
    names = grown;
    names[count] = malloc((len + 1) * 2);
    if (!names[count]) return 0;
    memcpy(names[count], name, (len + 1) * 2);
    return 0xC000 + count++;
}

/* Mono's Form.Handle is a window inside the form's top-level window; that one, the child of the
 * root, is what the window manager and the screen see. */
static Window toplevel(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned n;
    while (XQueryTree(d, w, &root, &parent, &children, &n))
    {
        if (children) XFree(children);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    return w;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    static Display *d;
    if (!d && !(d = XOpenDisplay(NULL))) return 0;
    Window w = toplevel(d, (Window)hwnd);
    if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE)) XMoveResizeWindow(d, w, x, y, cx, cy);
    else if (!(flags & SWP_NOMOVE)) XMoveWindow(d, w, x, y);
    else if (!(flags & SWP_NOSIZE)) XResizeWindow(d, w, cx, cy);
    if (after == HWND_TOPMOST) XRaiseWindow(d, w);
    else if (after == HWND_BOTTOM) XLowerWindow(d, w);
    XSync(d, False);
    return 1;
}

intptr_t SendMessageW(intptr_t hwnd, int msg, intptr_t wparam, const uint16_t *lparam)
{
    return 0;
}

int DestroyIcon(intptr_t icon)
{
    return 1;
}

intptr_t MonitorFromRect(const void *rect, unsigned flags)
{
    return 1;
}
