/*
 * Stand-in for the four user32.dll calls the updater's form makes (window move, USB hub arrival
 * notifications); mapped in by <dllmap> in the program's config. Not vendor code.
 * Windows bool results are 4-byte ints.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define DBT_DEVTYP_DEVICEINTERFACE 5

/* the start of DEV_BROADCAST_DEVICEINTERFACE as the form marshals it */
struct filter { int32_t size, devicetype, reserved; unsigned char guid[16]; };

int ReleaseCapture(void)
{
    return 1;
}

/* WM_SYSCOMMAND is the only message sent; there is no window manager move loop to start. */
int SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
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
