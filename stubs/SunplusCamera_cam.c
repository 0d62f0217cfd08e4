/*
 * Stand-in for SunplusCamera.dll: the 0BF502M3 cameras (dev_usbparts.c) on USB and their
 * firmware download. Not vendor code. Functions return 0 (S_OK), or 1 when nothing is selected or
 * an argument is wrong. Howmany_Sunplus_Camera lists, monitor by monitor, the cameras whose
 * connection item is 0 (under the part's vid/pid) or 1 (ISP mode: VID/PID 0); the manufacturer
 * string is the part's serial=. Slave ID 0 (the controller) is the only one. Flash type 1.
 * Download_FW_Verbose erases the 4 KiB sectors the image covers (all with eraseAll), programs it
 * from 0, saves the flash; SW checksum is the 8-bit sum of the image, FW the 8-bit sum of the flash
 * over the same length; status 0 done, 1 other flash type, 2 image empty or larger than the
 * flash. With reset the camera boots it and reports the version in it (text at 0x200).
 * GetFWVersion packs the version text a.b.c into 0x00aabbcc.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define FLASH_TYPE 1
#define SECTOR 0x1000
#define MAX_CAMS (SIM_MAX_MONITORS * SIM_MAX_PARTS)

typedef struct {
    sim_monitor *m[MAX_CAMS];
    sim_part *p[MAX_CAMS];
    int n, cur;
} context;
static context *ctx;    /* the context of the last Init; the calls below work on it */

static int mode(sim_part *p)
{
    return p->item_len[2] ? p->items[2][0] : 2;
}

/* the selected camera while it is still on USB */
static sim_part *cam(sim_monitor **m)
{
    sim_part *p = ctx && ctx->cur >= 0 ? ctx->p[ctx->cur] : NULL;
    if (p && m)
        *m = ctx->m[ctx->cur];
    return p && mode(p) < 2 ? p : NULL;
}

int SunplusCam_Init_Multi(void **pp)
{
    if (!pp || !(ctx = calloc(1, sizeof *ctx)))
        return 1;
    ctx->cur = -1;
    *pp = ctx;
    return 0;
}

int SunplusCam_UnInit_Multi(void *c)
{
    if (!c || c != ctx)
        return 1;
    free(ctx);
    ctx = NULL;
    return 0;
}

int Howmany_Sunplus_Camera(int *number, unsigned char type)
{
    if (!ctx || !number || type < 200 || type > 202)
        return 1;
    sim_lock();
    ctx->n = 0;
    ctx->cur = -1;
    for (int i = 0; i < sim_monitor_count() && type != 201; i++)
        for (int j = 0; j < sim_monitor_at(i)->nparts; j++) {
            sim_part *p = &sim_monitor_at(i)->parts[j];
            if (!strcmp(p->chip, "0BF502M3") && p->flash && mode(p) < 2) {
                ctx->m[ctx->n] = sim_monitor_at(i);
                ctx->p[ctx->n++] = p;
            }
        }
    *number = ctx->n;
    sim_unlock();
    return 0;
}

unsigned char SetDeviceIndex(int index)
{
    if (!ctx || index < 0 || index >= ctx->n)
        return 0;
    ctx->cur = index;
    return 1;
}

int GetVIDPID(unsigned char slave, unsigned *vid, unsigned *pid)
{
    sim_part *p = cam(NULL);
    if (!p || slave || !vid || !pid)
        return 1;
    *vid = mode(p) ? 0 : p->vid;
    *pid = mode(p) ? 0 : p->pid;
    return 0;
}

int GetManufacturerString(unsigned char *buf)
{
    sim_part *p = cam(NULL);
    if (!p || !buf)
        return 1;
    strcpy((char *)buf, p->serial);
    return 0;
}

int GetFWVersion(unsigned char slave, unsigned *version)
{
    sim_part *p = cam(NULL);
    if (!p || slave || !version)
        return 1;
    unsigned a = 0, b = 0, c = 0;
    sscanf(p->version, "%u.%u.%u", &a, &b, &c);
    *version = (a & 0xFF) << 16 | (b & 0xFF) << 8 | (c & 0xFF);
    return 0;
}

int Get_FlashType(unsigned char *type)
{
    if (!cam(NULL) || !type)
        return 1;
    *type = FLASH_TYPE;
    return 0;
}

static unsigned char sum8(const unsigned char *b, unsigned n)
{
    unsigned char s = 0;
    while (n--)
        s += *b++;
    return s;
}

int Download_FW_Verbose(unsigned char *fw, unsigned len, unsigned char type, unsigned char *sw,
                        unsigned char *fw_sum, unsigned char *status, unsigned char *percent,
                        unsigned char reset, unsigned char erase_all, void (*cb)(int),
                        unsigned char *reserve)
{
    sim_monitor *m;
    (void)reserve;
    sim_lock();
    sim_part *p = cam(&m);
    if (!p || !fw || !sw || !fw_sum || !status || !percent) {
        sim_unlock();
        return 1;
    }
    *sw = sum8(fw, len);
    *fw_sum = *percent = 0;
    *status = type != FLASH_TYPE ? 1 : !len || len > (unsigned)p->flash_size ? 2 : 0;
    if (*status) {
        sim_unlock();
        return 1;
    }
    unsigned erase = erase_all ? p->flash_size : (len + SECTOR - 1) / SECTOR * SECTOR;
    memset(p->flash, 0xFF, erase < (unsigned)p->flash_size ? erase : p->flash_size);
    for (unsigned off = 0; off < len; off += SECTOR) {
        unsigned n = len - off < SECTOR ? len - off : SECTOR;
        for (unsigned i = 0; i < n; i++)
            p->flash[off + i] &= fw[off + i];
        *percent = (unsigned long long)(off + n) * 100 / len;
        if (cb)
            cb(*percent);
    }
    *fw_sum = sum8(p->flash, len);
    sim_save(m, p);
    if (reset)
        usb_flashed_version(p, 0);
    sim_unlock();
    return 0;
}
