/*
 * Stand-in for the RTS5409E hub's I2C ISP slave (0x60), as RtkHubI2C speaks it; not vendor code.
 * Flash 128 KiB. A write is a command byte and its payload; a one-byte write selects what reads
 * return: 0x00 the status register (0 busy, 1 done, 2 failed; busy for one read after each
 * command, 1 before the first), 0x80 the reply buffer.
 *   0x25 03 00 00 02   version: reply 02, version high, version low (the part's hex version)
 *   0x12 01 01         clear address: erase the flash, write pointer to 0
 *   0x13 n d[32]       write n (1..32) of the 32 data bytes at the pointer, which moves on by n;
 *                      refused before a clear or past the end of the flash
 *   0x11 01 01         verify: the sum of the flash up to the pointer must equal the sum of the
 *                      data taken; then the flash is saved and the hub reports its new version
 * Other commands are NACKed; a wrong payload fails the status.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

typedef struct {
    unsigned char reg, status, busy, reply[3];
    int cleared, wp;
    unsigned sum;
} hub_state;

static hub_state *state(sim_part *p)
{
    hub_state *s = p->state;
    if (!s && (s = p->state = calloc(1, sizeof *s)))
        s->status = 1;
    return s;
}

static int payload(const unsigned char *b, int len, unsigned char a, unsigned char c)
{
    return len == 3 && b[1] == a && b[2] == c;
}

static int hub_write(sim_monitor *m, sim_part *p, const unsigned char *b, int len)
{
    hub_state *s = state(p);
    int ok = 0;
    if (len == 1 && (b[0] == 0x00 || b[0] == 0x80)) {
        s->reg = b[0];
        return 0;
    }
    switch (b[0]) {
    case 0x25:
        if ((ok = len == 5 && !memcmp(b + 1, "\x03\x00\x00\x02", 4))) {
            unsigned v = strtoul(p->version, NULL, 16);
            s->reply[0] = 2;
            s->reply[1] = v >> 8;
            s->reply[2] = v;
        }
        break;
    case 0x12:
        if ((ok = payload(b, len, 1, 1))) {
            memset(p->flash, 0xFF, p->flash_size);
            s->cleared = 1;
            s->wp = 0;
            s->sum = 0;
        }
        break;
    case 0x13:
        if ((ok = len == 34 && b[1] >= 1 && b[1] <= 32 && s->cleared && s->wp + b[1] <= p->flash_size)) {
            for (int i = 0; i < b[1]; i++) {
                p->flash[s->wp + i] &= b[2 + i];
                s->sum += b[2 + i];
            }
            s->wp += b[1];
        }
        break;
    case 0x11:
        if ((ok = payload(b, len, 1, 1) && s->cleared && s->wp > 0)) {
            unsigned sum = 0;
            for (int i = 0; i < s->wp; i++)
                sum += p->flash[i];
            sim_save(m, p);
            if ((ok = sum == s->sum))
                usb_flashed_version(p, 1);
            s->cleared = 0;
        }
        break;
    default:
        return 1;
    }
    if (!ok)
        sim_log("%s RTS5409E command %02X failed", m->name, b[0]);
    s->reg = 0;
    s->status = ok ? 1 : 2;
    s->busy = 1;
    return 0;
}

static int hub_read(sim_monitor *m, sim_part *p, unsigned char *b, int len)
{
    hub_state *s = state(p);
    memset(b, 0, len);
    if (s->reg == 0x80)
        memcpy(b, s->reply, len < 3 ? len : 3);
    else if (s->busy)
        s->busy = 0;
    else
        b[0] = s->status;
    return 0;
}

SIM_DEVICE(rts5409e) { .chip = "RTS5409E", .addr = 0x60, .flash_size = 0x20000, .i2c_write = hub_write, .i2c_read = hub_read };
