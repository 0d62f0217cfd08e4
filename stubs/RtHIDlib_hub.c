/*
 * Stand-in for the Realtek hub HID library (RtHIDlib.dll), its ISP part: a hub, or the codec of
 * dev_usbparts.c, opened by USB VID/PID and flashed through its own HID interface. Not vendor
 * code. 0 is success, 1 no such device open, 2 refused.
 * HID_erasesparebank erases the spare bank (the part's flash); HID_writeflash writes it front to
 * back: the first write sets the start, each next one goes on where the last ended, all inside
 * the flash. HID_verifyupdatefw answers {0, 32-bit LE sum of the bank from start to end} and
 * saves the flash; HID_reset2flash boots a verified bank, after which the part reports the
 * version in it and is gone from the handle, as a re-enumerating device is.
 * HID_gethubversion: a hub gives two bytes (its hex version) and a zero sub-version, the codec
 * its version text.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define CODEC_VID 0x0572    /* codec part without vid= */
#define CODEC_PID 0x1410

typedef struct { sim_part *p; int erased, verified, start, end; } bank;
static bank banks[SIM_MAX_MONITORS * SIM_MAX_PARTS];

static int is_codec(sim_part *p)
{
    return !strcmp(p->chip, "CX20889");
}

/* parts whose version is text, not two hex bytes */
static int text_version(sim_part *p)
{
    return is_codec(p) || !strcmp(p->chip, "RTD1295PB-VB0-CG");
}

static int on_usb(sim_part *p, unsigned vid, unsigned pid)
{
    if (!p->flash || (strcmp(p->chip, "RTS5409S") && strcmp(p->chip, "RTS5488") && !text_version(p)))
        return 0;
    if (is_codec(p) && p->item_len[2] && !p->items[2][0])
        return 0;
    return p->vid ? p->vid == vid && p->pid == pid : is_codec(p) && vid == CODEC_VID && pid == CODEC_PID;
}

int Open_HID(unsigned short vid, unsigned short pid)
{
    sim_lock();
    sim_rtk_state *s = sim_rtk();
    memset(s, 0, sizeof *s);
    for (int i = 0; i < sim_monitor_count() && !s->part; i++)
        for (int j = 0; j < sim_monitor_at(i)->nparts && !s->part; j++)
            if (on_usb(&sim_monitor_at(i)->parts[j], vid, pid)) {
                s->m = sim_monitor_at(i);
                s->part = &s->m->parts[j];
            }
    sim_unlock();
    return s->part ? 0 : 1;
}

/* the open part and its bank; NULL when no part is open */
static bank *opened(void)
{
    sim_part *p = sim_rtk()->part;
    int i = 0;
    if (!p)
        return NULL;
    while (banks[i].p && banks[i].p != p)
        i++;
    banks[i].p = p;
    return &banks[i];
}

int HID_gethubversion(unsigned char *ver, unsigned char *sub)
{
    sim_lock();
    bank *b = opened();
    if (b && text_version(b->p)) {
        strncpy((char *)ver, b->p->version, 15);
        ver[15] = 0;
    } else if (b) {
        unsigned v = strtoul(b->p->version, NULL, 16);
        ver[0] = v >> 8;
        ver[1] = v;
        sub[0] = sub[1] = 0;
    }
    sim_unlock();
    return b ? 0 : 1;
}

int HID_erasesparebank(void)
{
    sim_lock();
    bank *b = opened();
    if (b) {
        memset(b->p->flash, 0xFF, b->p->flash_size);
        b->erased = 1;
        b->verified = b->end = 0;
        b->start = -1;
    }
    sim_unlock();
    return b ? 0 : 1;
}

int HID_writeflash(unsigned int addr, unsigned char *buf, unsigned short len)
{
    sim_lock();
    bank *b = opened();
    int r = b ? 0 : 1;
    if (b && (!b->erased || !buf || !len || (b->start >= 0 && addr != (unsigned)b->end)
              || (long long)addr + len > b->p->flash_size)) {
        sim_log("HID_writeflash refused at 0x%X, %d bytes", addr, len);
        r = 2;
    } else if (b) {
        if (b->start < 0)
            b->start = b->end = addr;
        for (int i = 0; i < len; i++)
            b->p->flash[addr + i] &= buf[i];
        b->end += len;
        b->verified = 0;
    }
    sim_unlock();
    return r;
}

int HID_verifyupdatefw(unsigned char *res)
{
    sim_lock();
    bank *b = opened();
    int r = !b ? 1 : !b->erased || b->start < 0 ? 2 : 0;
    if (!r) {
        unsigned sum = 0;
        for (int i = b->start; i < b->end; i++)
            sum += b->p->flash[i];
        res[0] = 0;
        for (int i = 0; i < 4; i++)
            res[1 + i] = sum >> (8 * i);
        b->verified = 1;
        sim_save(sim_rtk()->m, b->p);
    } else if (res)
        res[0] = 1;
    sim_unlock();
    return r;
}

int HID_reset2flash(void)
{
    sim_lock();
    bank *b = opened();
    int r = !b ? 1 : !b->verified ? 2 : 0;
    if (!r) {
        usb_flashed_version(b->p, !text_version(b->p));
        b->erased = b->verified = 0;
        memset(sim_rtk(), 0, sizeof(sim_rtk_state));
    }
    sim_unlock();
    return r;
}
