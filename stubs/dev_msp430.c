/*
 * Stand-in for the MSP430FR5994 I2C bootstrap loader (0x48), as TiMcu speaks it; not vendor code.
 * A packet is 0x80, core length (LE16), core, CRC-16-CCITT of the core (LE16); the loader answers
 * with an ACK byte (0x00, or 0x51 header / 0x52 CRC / 0x53 empty / 0x54 too long) followed by a
 * response packet: 0x3B and a message (0 done, 1 write check failed, 4 locked, 5 wrong password,
 * 7 unknown command) or 0x3A and data. Commands: RX data block 0x10, RX password 0x11 (the 32
 * bytes at 0xFFE0; a wrong one mass-erases), mass erase 0x15, CRC check 0x16, load PC 0x17.
 * FRAM 0x4000-0x43FFF is kept as flash[address - 0x4000]. Load PC ends a write sequence: the
 * flash is saved and the part reports the version bytes at 0x4200 (usb_flashed_version).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define FRAM 0x4000
#define PASSWORD (0xFFE0 - FRAM)
#define CORE_MAX 260

typedef struct {
    int unlocked;
    unsigned char q[CORE_MAX + 7];
    int qh, qn;
} bsl_state;

static unsigned crc16(const unsigned char *b, int n)
{
    unsigned crc = 0xFFFF;
    while (n--) {
        crc ^= *b++ << 8;
        for (int i = 0; i < 8; i++)
            crc = (crc & 0x8000 ? crc << 1 ^ 0x1021 : crc << 1) & 0xFFFF;
    }
    return crc;
}

static void respond(bsl_state *s, const unsigned char *core, int n)
{
    unsigned crc = crc16(core, n);
    unsigned char *q = s->q;
    q[0] = 0;
    q[1] = 0x80;
    q[2] = n;
    q[3] = n >> 8;
    memcpy(q + 4, core, n);
    q[4 + n] = crc;
    q[5 + n] = crc >> 8;
    s->qn = n + 6;
}

static void message(bsl_state *s, unsigned char code)
{
    unsigned char core[2] = { 0x3B, code };
    respond(s, core, 2);
}

static int bsl_write(sim_monitor *m, sim_part *p, const unsigned char *b, int n)
{
    bsl_state *s = p->state ? p->state : (p->state = calloc(1, sizeof(bsl_state)));
    int len, addr, end;
    const unsigned char *core = b + 3;
    if (n < 2)
        return 0;                       /* a bare register byte starts no packet */
    s->qh = s->qn = 0;
    len = n >= 3 ? b[1] | b[2] << 8 : 0;
    s->q[0] = b[0] != 0x80 || n < 3 ? 0x51 : len == 0 ? 0x53 : len > CORE_MAX ? 0x54
            : n != len + 5 ? 0x51 : crc16(core, len) != (unsigned)(b[3 + len] | b[4 + len] << 8) ? 0x52 : 0;
    if (s->q[0]) {
        s->qn = 1;
        return 0;
    }
    addr = len >= 4 ? core[1] | core[2] << 8 | core[3] << 16 : 0;
    end = addr + (core[0] == 0x10 ? len - 4 : core[0] == 0x16 && len == 6 ? (core[4] | core[5] << 8) : 0);
    if (core[0] == 0x15) {
        memset(p->flash, 0xFF, p->flash_size);
        s->unlocked = 0;
        message(s, 0);
    } else if (core[0] == 0x11 && len == 33) {
        s->unlocked = !memcmp(p->flash + PASSWORD, core + 1, 32);
        if (!s->unlocked)
            memset(p->flash, 0xFF, p->flash_size);
        message(s, s->unlocked ? 0 : 5);
    } else if ((core[0] == 0x10 && len > 4) || (core[0] == 0x16 && len == 6) || (core[0] == 0x17 && len == 4)) {
        if (!s->unlocked)
            message(s, 4);
        else if (addr < FRAM || end > FRAM + p->flash_size)
            message(s, 1);
        else if (core[0] == 0x10) {
            memcpy(p->flash + addr - FRAM, core + 4, len - 4);
            message(s, 0);
        } else if (core[0] == 0x16) {
            unsigned crc = crc16(p->flash + addr - FRAM, end - addr);
            unsigned char data[3] = { 0x3A, crc, crc >> 8 };
            respond(s, data, 3);
        } else {
            /* load PC starts the new firmware: nothing is answered */
            usb_flashed_version(p, 1);
            sim_save(m, p);
        }
    } else
        message(s, 7);
    return 0;
}

static int bsl_read(sim_monitor *m, sim_part *p, unsigned char *b, int n)
{
    bsl_state *s = p->state;
    if (!s || s->qh >= s->qn)
        return 1;
    for (int i = 0; i < n; i++)
        b[i] = s->qh < s->qn ? s->q[s->qh++] : 0xFF;
    return 0;
}

/* The application reports its version bytes over DDC/CI: the description's hex digits. */
static int bsl_ddc_get(sim_monitor *m, sim_part *p, int item, unsigned char *out)
{
    int n = 0;
    unsigned v;
    if (item != 1)
        return -1;
    while (n < SIM_DDC_MAX && p->version[2 * n] && sscanf(p->version + 2 * n, "%2x", &v) == 1)
        out[n++] = v;
    return n;
}

SIM_DEVICE(msp430_device) {
    .chip = "MSP430FR5994",
    .addr = 0x48,
    .flash_size = 0x40000,
    .i2c_write = bsl_write,
    .i2c_read = bsl_read,
    .ddc_get = bsl_ddc_get,
};
