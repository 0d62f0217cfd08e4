/*
 * Stand-in for the monitor parts that sit on USB only; not vendor code. RTS5409S and RTS5488
 * hubs (flash 128 KiB) and the CX20889 codec (EEPROM 64 KiB) speak the HID ISP of
 * RtHIDlib_hub.c; the 0BF502M3 camera (flash 1 MiB) is reached through SunplusCamera_cam.c.
 * A part line gives their USB vid=/pid= (a codec without one answers on 0x0572:0x1410).
 * DDC item 2 of the codec is its USB connection: 1 on (power-on), 0 off. Item 2 of the camera:
 * 0 on USB under its vid/pid, 1 ISP mode (on USB without vid/pid, found by its serial=), 2 reset
 * (power-on: off USB). Other values are refused.
 */
#include <stdio.h>
#include <string.h>
#include "fwsim.h"

#define VERSION_RECORD 0x200

/* A reflashed part reports the version its firmware carries at flash offset 0x200, as long as
   the description's (for hex, a byte per two digits). */
void usb_flashed_version(sim_part *p, int hex)
{
    char v[sizeof p->version] = "";
    int n = strlen(p->version) / (hex ? 2 : 1);
    for (int i = 0; i < n && VERSION_RECORD + i < p->flash_size; i++)
        sprintf(v + strlen(v), hex ? "%02X" : "%c", p->flash[VERSION_RECORD + i]);
    strcpy(p->version, v);
}

static int codec_set(sim_monitor *m, sim_part *p, int item, const unsigned char *v, int n)
{
    return item == 2 && (n != 1 || v[0] > 1);
}

static int camera_set(sim_monitor *m, sim_part *p, int item, const unsigned char *v, int n)
{
    return item == 2 && (n != 1 || v[0] > 2);
}

SIM_DEVICE(rts5409s) { .chip = "RTS5409S", .flash_size = 0x20000 };
SIM_DEVICE(rts5488) { .chip = "RTS5488", .flash_size = 0x20000 };
SIM_DEVICE(cx20889) { .chip = "CX20889", .flash_size = 0x10000, .ddc_set = codec_set };
SIM_DEVICE(sp0bf502m3) { .chip = "0BF502M3", .flash_size = 0x100000, .ddc_set = camera_set };
