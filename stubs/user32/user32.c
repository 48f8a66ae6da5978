/*
 * Stand-in for Windows' user32 under Mono on Linux (X11): only the two calls
 * that NativeMethods imports. Built by RemoteController.csproj into libuser32.so.
 */
#include <X11/Xlib.h>
#include <string.h>

/* The same id for the same name in every process, between 0xC000 and 0xFFFF. */
int RegisterWindowMessage(const char *message)
{
    unsigned int hash = 2166136261u;
    for (; message && *message; message++)
        hash = (hash ^ (unsigned char)*message) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

/* Mono's WinForms takes a ClientMessage of this type as a posted message. */
static void post(Display *display, Window window, Atom type, long msg, long wparam, long lparam)
{
    XEvent event;

    memset(&event, 0, sizeof(event));
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = type;
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    XSendEvent(display, window, False, NoEventMask, &event);
}

static void broadcast(Display *display, Window window, Atom type, long msg, long wparam, long lparam)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;

    post(display, window, type, msg, wparam, lparam);
    if (XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (i = 0; i < count; i++)
            broadcast(display, children[i], type, msg, wparam, lparam);
        if (children)
            XFree(children);
    }
}

/* HWND_BROADCAST (0xffff) reaches every window on the display, any other hwnd that window. */
int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    Display *display = XOpenDisplay(NULL);
    Atom type;

    if (!display)
        return 0;
    type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    if ((long)hwnd == 0xffff)
        broadcast(display, DefaultRootWindow(display), type, msg, (long)wparam, (long)lparam);
    else
        post(display, (Window)hwnd, type, msg, (long)wparam, (long)lparam);
    XCloseDisplay(display);
    return 1;
}
