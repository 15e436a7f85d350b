/* Stand-in for Windows' user32.dll over X11, for running TonenSkin.exe under Mono here.
   Only the functions the launcher calls on a 64-bit machine; HWND is the X window id.
   WS_THICKFRAME is X's resizability: a fixed size is WM_NORMAL_HINTS with min = max. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <string.h>

#define WS_THICKFRAME 0x40000L
#define WS_MAXIMIZEBOX 0x10000L
#define WS_OVERLAPPEDWINDOW 0xCF0000L

typedef int (*EnumWindowsProc)(Window h, long l);

static Display *d;

static int ignore(Display *x, XErrorEvent *e) { return 0; } /* windows may close while we look */

static Display *display(void)
{
    if (!d) { d = XOpenDisplay(NULL); XSetErrorHandler(ignore); }
    return d;
}

static int fixed(Window h)
{
    XSizeHints hints; long supplied;
    return XGetWMNormalHints(display(), h, &hints, &supplied) && (hints.flags & PMinSize) && (hints.flags & PMaxSize)
        && hints.min_width == hints.max_width && hints.min_height == hints.max_height;
}

static void fix(Window h, int fixedSize, int w, int ht)
{
    XSizeHints hints = { 0 };
    if (fixedSize) {
        hints.flags = PMinSize | PMaxSize;
        hints.min_width = hints.max_width = w;
        hints.min_height = hints.max_height = ht;
    }
    XSetWMNormalHints(display(), h, &hints);
}

int EnumWindows(EnumWindowsProc cb, long l)
{
    Window root, parent, *children; unsigned int n, i;
    Display *x = display();
    if (!XQueryTree(x, DefaultRootWindow(x), &root, &parent, &children, &n)) return 0;
    for (i = 0; i < n && cb(children[i], l); i++) ;
    if (children) XFree(children);
    return 1;
}

int GetWindowText(Window h, char *s, int n)
{
    Atom type; int format; unsigned long count, rest; unsigned char *name = NULL;
    s[0] = 0;
    if (XGetWindowProperty(display(), h, XA_WM_NAME, 0, n, False, AnyPropertyType, &type, &format, &count, &rest, &name) != Success || !name) return 0;
    if (format == 8) { strncpy(s, (char *)name, n - 1); s[n - 1] = 0; }
    XFree(name);
    return strlen(s);
}

long GetWindowLongPtr(Window h, int i)
{
    return fixed(h) ? WS_OVERLAPPEDWINDOW & ~(WS_THICKFRAME | WS_MAXIMIZEBOX) : WS_OVERLAPPEDWINDOW;
}

long SetWindowLongPtr(Window h, int i, long v)
{
    long old = GetWindowLongPtr(h, i);
    XWindowAttributes a;
    if (!XGetWindowAttributes(d, h, &a)) return 0;
    fix(h, !(v & WS_THICKFRAME), a.width, a.height);
    XFlush(d);
    return old;
}

void *GetSystemMenu(Window h, int revert) { return (void *)h; } /* X has no system menu */

int EnableMenuItem(void *menu, unsigned int item, unsigned int enable) { return 0; }

int SetWindowPos(Window h, Window after, int x, int y, int cx, int cy, unsigned int flags)
{
    if (fixed(h)) fix(h, 1, cx, cy);
    XResizeWindow(display(), h, cx, cy);
    XFlush(d);
    return 1;
}
