/* Stand-in for the Windows host's user32.dll on X11: only the three functions that
 * ServiceClipboardHelper calls. Mono loads it as libuser32.so from beside the exe. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>

static Display *display(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

/* The owner window of the X CLIPBOARD selection, 0 when none. */
void *GetClipboardOwner(void)
{
    Display *d = display();
    return d ? (void *)(uintptr_t)XGetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", False)) : 0;
}

/* X keeps no count of clipboard changes: the owner window's id changes when the clipboard changes hands. */
uint32_t GetClipboardSequenceNumber(void)
{
    return (uint32_t)(uintptr_t)GetClipboardOwner();
}

/* Sets pid from the window's _NET_WM_PID where it has one, else 0; there is no thread id to return. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    Display *d = display();
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *value = NULL;
    *pid = 0;
    if (d && hwnd && XGetWindowProperty(d, (Window)(uintptr_t)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                                        XA_CARDINAL, &type, &format, &count, &left, &value) == Success && value && count == 1)
        *pid = (uint32_t)*(unsigned long *)value;
    if (value) XFree(value);
    return 0;
}
