/*
 * Stand-in for the STM32F401VDT6 system-memory bootloader on I2C (0x39), as StMcu speaks it; not
 * vendor code. A command is the opcode and its complement; every other frame ends with the XOR of
 * its bytes. Each step is answered by ACK (0x79) or NACK (0x1F), read one byte at a time.
 * Flash 0x08000000-0x0807FFFF: sectors of 16, 16, 16, 16, 64, 128, 128, 128 KiB; programming only
 * clears bits, so a block written over unerased flash fails its read-back.
 * A block written over flash offset 0x200 makes the part report the version found there
 * (usb_flashed_version of dev_usbparts.c); each block written saves the flash.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define BASE 0x08000000u
#define ACK 0x79
#define NACK 0x1F
#define BL_VERSION 0x11
#define VERSION_RECORD 0x200

enum { IDLE, RM_ADDR, RM_LEN, WM_ADDR, WM_DATA, ER_COUNT, ER_PAGES };

typedef struct {
    int step, pages;
    unsigned addr;
    unsigned char q[300];
    int qh, qn;
} stm32_state;

static const unsigned char commands[] = { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x32, 0x44, 0x45,
                                          0x63, 0x64, 0x73, 0x74, 0x82, 0x83, 0x92, 0x93 };

static void put(stm32_state *s, const unsigned char *b, int n)
{
    memcpy(s->q + s->qn, b, n);
    s->qn += n;
}

static void reply(stm32_state *s, unsigned char b)
{
    put(s, &b, 1);
}

/* sector n: offset and size; -1 past the flash */
static int sector(sim_part *p, int n, int *size)
{
    int off = n < 4 ? n * 0x4000 : n == 4 ? 0x10000 : (n - 4) * 0x20000;
    *size = n < 4 ? 0x4000 : n == 4 ? 0x10000 : 0x20000;
    return n < 0 || off + *size > p->flash_size ? -1 : off;
}

static void command(stm32_state *s, unsigned char c)
{
    static const unsigned char gid[] = { ACK, 0x01, 0x04, 0x33, ACK };
    unsigned char get[] = { ACK, sizeof commands, BL_VERSION };
    switch (c) {
    case 0x00:
        put(s, get, 3);
        put(s, commands, sizeof commands);
        reply(s, ACK);
        break;
    case 0x01:
        put(s, get, 1);
        put(s, get + 2, 1);
        reply(s, ACK);
        break;
    case 0x02:
        put(s, gid, sizeof gid);
        break;
    case 0x11: s->step = RM_ADDR; reply(s, ACK); break;
    case 0x31: case 0x32: s->step = WM_ADDR; reply(s, ACK); break;
    case 0x44: case 0x45: s->step = ER_COUNT; reply(s, ACK); break;
    default: reply(s, NACK);
    }
}

static int stm32_write(sim_monitor *m, sim_part *p, const unsigned char *b, int n)
{
    stm32_state *s = p->state ? p->state : (p->state = calloc(1, sizeof(stm32_state)));
    unsigned char x = 0;
    int i, size, step = s->step, ok = 0;
    unsigned end = BASE + p->flash_size, len;
    if (n < 2)
        return 0;                       /* a bare register byte starts no frame */
    for (i = 0; i < n; i++)
        x ^= b[i];
    s->qh = s->qn = 0;
    s->step = IDLE;
    switch (step) {
    case IDLE:
        if (n == 2 && x == 0xFF) {
            command(s, b[0]);
            return 0;
        }
        break;
    case RM_ADDR:
    case WM_ADDR:
        if (n == 5 && x == 0) {
            s->addr = (unsigned)b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
            ok = s->addr >= BASE && s->addr < end && (step == RM_ADDR || !(s->addr & 3));
        }
        s->step = ok ? step + 1 : IDLE;
        break;
    case RM_LEN:
        len = b[0] + 1u;
        if ((ok = n == 2 && x == 0xFF && s->addr + len <= end)) {
            reply(s, ACK);
            put(s, p->flash + (s->addr - BASE), len);
            return 0;
        }
        break;
    case WM_DATA:
        len = b[0] + 1u;
        if ((ok = n == (int)len + 2 && x == 0 && !(len & 3) && s->addr + len <= end)) {
            unsigned off = s->addr - BASE;
            for (i = 0; i < (int)len; i++)
                p->flash[off + i] &= b[1 + i];
            if (off < VERSION_RECORD + sizeof p->version && off + len > VERSION_RECORD)
                usb_flashed_version(p, 0);
            sim_save(m, p);
        }
        break;
    case ER_COUNT:
        len = b[0] << 8 | b[1];
        if (n != 3 || x != 0 || (len >= 0xFFF0 && len != 0xFFFF))
            break;
        ok = 1;
        if (len == 0xFFFF)
            memset(p->flash, 0xFF, p->flash_size);      /* mass erase */
        else {
            s->pages = len + 1;
            s->step = ER_PAGES;
        }
        break;
    case ER_PAGES:
        if (n != 2 * s->pages + 1 || x != 0)
            break;
        for (i = 0; i < s->pages && sector(p, b[2 * i] << 8 | b[2 * i + 1], &size) >= 0; i++)
            ;
        if ((ok = i == s->pages))
            for (i = 0; i < s->pages; i++)
                memset(p->flash + sector(p, b[2 * i] << 8 | b[2 * i + 1], &size), 0xFF, size);
        break;
    }
    reply(s, ok ? ACK : NACK);
    return 0;
}

static int stm32_read(sim_monitor *m, sim_part *p, unsigned char *b, int n)
{
    stm32_state *s = p->state;
    if (!s || s->qh >= s->qn)
        return 1;                       /* nothing to say: the address is not acknowledged */
    for (int i = 0; i < n; i++)
        b[i] = s->qh < s->qn ? s->q[s->qh++] : 0xFF;
    return 0;
}

SIM_DEVICE(stm32_device) {
    .chip = "STM32F401VDT6",
    .addr = 0x39,
    .flash_size = 0x80000,
    .i2c_write = stm32_write,
    .i2c_read = stm32_read,
};
