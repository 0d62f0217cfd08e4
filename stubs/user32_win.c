/*
 * Stand-in for the four user32.dll calls the updater's form makes (window move, USB hub arrival
 * notifications); mapped in by <dllmap> in the program's config. Not vendor code.
 * Windows bool results are 4-byte ints.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <dlfcn.h>
#include <X11/Xlib.h>

#define DBT_DEVTYP_DEVICEINTERFACE 5

/* the start of DEV_BROADCAST_DEVICEINTERFACE as the form marshals it */
struct filter { int32_t size, devicetype, reserved; unsigned char guid[16]; };

/*
 * Ends the pointer grab Mono's X connection took on the mouse-down (a window manager can start a
 * move only then). That connection is Mono's XplatUIX11.DisplayHandle, read through the runtime
 * this library is loaded in.
 */
int ReleaseCapture(void)
{
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*field_from_name)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_get_field_from_name");
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*class_vtable)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_class_vtable");
    void (*static_get_value)(void *, void *, void *) = dlsym(RTLD_DEFAULT, "mono_field_static_get_value");
    Display *dpy = NULL;
    if (!image_loaded || !class_from_name || !field_from_name || !domain_get || !class_vtable || !static_get_value)
        return 0;
    void *x11 = class_from_name(image_loaded("System.Windows.Forms"), "System.Windows.Forms", "XplatUIX11");
    static_get_value(class_vtable(domain_get(), x11), field_from_name(x11, "DisplayHandle"), &dpy);
    if (!dpy)
        return 0;
    XUngrabPointer(dpy, CurrentTime);
    XFlush(dpy);
    return 1;
}

#define WM_SYSCOMMAND 0x0112
#define SC_MOVE 0xF010
#define NET_WM_MOVERESIZE_MOVE 8

/*
 * WM_SYSCOMMAND SC_MOVE (+ HTCAPTION), the title-bar drag, is the only message sent. On X it is
 * the EWMH _NET_WM_MOVERESIZE request (move with button 1 from the pointer's root position) for
 * the form's top-level window, sent to the root window; a window manager carries it out. Under
 * Mono a form's handle is its client X window, whose parent is that top-level window.
 */
int SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    static Display *dpy;
    Window root, parent, child, *children;
    unsigned n, mask;
    int x, y, wx, wy;
    (void)lparam;
    if (msg != WM_SYSCOMMAND || (wparam & 0xFFF0) != SC_MOVE || (!dpy && !(dpy = XOpenDisplay(NULL))))
        return 0;
    if (!XQueryTree(dpy, (Window)hwnd, &root, &parent, &children, &n))
        return 0;
    if (children)
        XFree(children);
    XQueryPointer(dpy, root, &root, &child, &x, &y, &wx, &wy, &mask);
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = parent;
    ev.xclient.message_type = XInternAtom(dpy, "_NET_WM_MOVERESIZE", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = x;
    ev.xclient.data.l[1] = y;
    ev.xclient.data.l[2] = NET_WM_MOVERESIZE_MOVE;
    ev.xclient.data.l[3] = 1;
    ev.xclient.data.l[4] = 1;
    XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &ev);
    XFlush(dpy);
    return 1;
}

/* a copy of the filter is the notification handle; no hub events are ever delivered */
void *RegisterDeviceNotification(void *recipient, const struct filter *f, int flags)
{
    if (!recipient || !f || f->size < (int)sizeof *f || f->devicetype != DBT_DEVTYP_DEVICEINTERFACE || flags != 0)
        return NULL;
    struct filter *h = malloc(sizeof *h);
    if (h)
        *h = *f;
    return h;
}

int UnregisterDeviceNotification(void *h)
{
    if (!h)
        return 0;
    free(h);
    return 1;
}
