/*
 * Stand-in for the TI TPS65987D / TPS65982 / TPS65987DDJ USB PD controllers as their I2C host
 * interface shows them, with a 1 MiB SPI flash behind; not vendor code.
 * Registers: a write is register, byte count, data; a read after writing the register alone
 * returns the byte count, then the data. 0x03 MODE "APP ", 0x0F VERSION (4 bytes LE, the part's
 * version= read as hex, e.g. 00010203), 0x08 CMD1 (4CC; reads 0 when done, "!CMD" unknown),
 * 0x09 DATA1 (64 bytes: input, then result byte 0 = done, 3 = rejected, and output).
 * Flash: 4 KiB sectors; region pointers (uint32 LE image address) in sectors 0 and 1, changed
 * only through FLem (erase pointer sector) and FLad/FLwd. Commands: FLrr region -> pointer;
 * FLem region; FLer addr, sectors (not the pointer sectors); FLad addr (64-aligned); FLwd 64
 * bytes (bits only 1 -> 0); FLvy addr, len, CRC-32; GAID reset. Writing a pointer to the image
 * FLvy last accepted completes the sequence: the flash is saved and the version becomes the
 * uint32 LE at image offset 0x10.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define SECTOR 0x1000
#define VER_OFS 0x10
#define OK 0
#define REJECT 3

typedef struct {
    unsigned char reg, cmd[4], data[64];
    long wr;                 /* FLwd address, -1 before FLad */
    unsigned vaddr, vlen;    /* image FLvy accepted, vlen 0 when none */
} tipd;

static unsigned le32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (unsigned)b[3] << 24; }

static tipd *state(sim_part *p)
{
    if (!p->state) {
        tipd *s = calloc(1, sizeof *s);
        s->wr = -1;
        p->state = s;
    }
    return p->state;
}

/* runs the 4CC in s->cmd on DATA1; returns the result byte */
static int run(sim_monitor *m, sim_part *p, tipd *s)
{
    unsigned char *d = s->data, *f = p->flash;
    unsigned a = le32(d), size = p->flash_size;
    if (!memcmp(s->cmd, "FLrr", 4) || !memcmp(s->cmd, "FLem", 4)) {
        if (d[0] > 1)
            return REJECT;
        if (s->cmd[2] == 'r')
            memcpy(d + 1, f + d[0] * SECTOR, 4);
        else
            memset(f + d[0] * SECTOR, 0xFF, SECTOR);
        return OK;
    }
    if (!memcmp(s->cmd, "FLer", 4)) {
        if (a % SECTOR || a < 2 * SECTOR || !d[4] || a > size || d[4] * SECTOR > size - a)
            return REJECT;
        memset(f + a, 0xFF, d[4] * SECTOR);
        if (a < s->vaddr + s->vlen && s->vaddr < a + d[4] * SECTOR)
            s->vlen = 0;
        return OK;
    }
    if (!memcmp(s->cmd, "FLad", 4)) {
        if (a % 64 || a >= size)
            return REJECT;
        s->wr = a;
        return OK;
    }
    if (!memcmp(s->cmd, "FLwd", 4)) {
        if (s->wr < 0 || s->wr + 64 > size)
            return REJECT;
        for (int i = 0; i < 64; i++)
            if ((f[s->wr + i] & d[i]) != d[i])
                return REJECT;
        for (int i = 0; i < 64; i++)
            f[s->wr + i] &= d[i];
        if (s->wr < 2 * SECTOR && s->wr % SECTOR == 0 && s->vlen && le32(d) == s->vaddr) {
            unsigned char *v = f + s->vaddr + VER_OFS;
            snprintf(p->version, sizeof p->version, "%02X%02X%02X%02X", v[3], v[2], v[1], v[0]);
            sim_log("tipd: region %ld -> 0x%x, version %s", s->wr / SECTOR, s->vaddr, p->version);
            sim_save(m, p);
        } else if (s->wr < s->vaddr + s->vlen && s->vaddr < s->wr + 64) {
            s->vlen = 0;
        }
        s->wr += 64;
        return OK;
    }
    if (!memcmp(s->cmd, "FLvy", 4)) {
        unsigned n = le32(d + 4);
        if (a < 2 * SECTOR || n < VER_OFS + 4 || n > size || a > size - n || scaler_crc32(0, f + a, n) != le32(d + 8))
            return REJECT;
        s->vaddr = a;
        s->vlen = n;
        return OK;
    }
    if (!memcmp(s->cmd, "GAID", 4)) {
        s->wr = -1;
        s->vlen = 0;
        return OK;
    }
    return -1;
}

static int tipd_write(sim_monitor *m, sim_part *p, const unsigned char *buf, int len)
{
    tipd *s = state(p);
    s->reg = buf[0];
    if (len == 1)
        return 0;
    if (buf[1] != len - 2)
        return 1;
    if (s->reg == 0x09 && len - 2 <= 64) {
        memcpy(s->data, buf + 2, len - 2);
        return 0;
    }
    if (s->reg != 0x08 || len != 6)
        return 1;
    memcpy(s->cmd, buf + 2, 4);
    int rc = run(m, p, s);
    if (rc < 0) {
        memcpy(s->cmd, "!CMD", 4);
    } else {
        memset(s->cmd, 0, 4);
        s->data[0] = rc;
    }
    return 0;
}

static int tipd_read(sim_monitor *m, sim_part *p, unsigned char *buf, int len)
{
    tipd *s = state(p);
    unsigned char r[65];
    int n = 4;
    unsigned long v;
    switch (s->reg) {
    case 0x03: memcpy(r + 1, "APP ", 4); break;
    case 0x0F:
        v = strtoul(p->version, NULL, 16);
        for (int i = 0; i < 4; i++)
            r[1 + i] = v >> 8 * i;
        break;
    case 0x08: memcpy(r + 1, s->cmd, 4); break;
    case 0x09: n = 64; memcpy(r + 1, s->data, 64); break;
    default: return 1;
    }
    r[0] = n;
    memcpy(buf, r, len < n + 1 ? len : n + 1);
    return 0;
}

SIM_DEVICE(tps65987d) { .chip = "TPS65987D", .addr = 0x20, .flash_size = 0x100000, .i2c_write = tipd_write, .i2c_read = tipd_read };
SIM_DEVICE(tps65982) { .chip = "TPS65982", .addr = 0x20, .flash_size = 0x100000, .i2c_write = tipd_write, .i2c_read = tipd_read };
SIM_DEVICE(tps65987ddj) { .chip = "TPS65987DDJ", .addr = 0x20, .flash_size = 0x100000, .i2c_write = tipd_write, .i2c_read = tipd_read };
