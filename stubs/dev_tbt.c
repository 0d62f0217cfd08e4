/*
 * Stand-in for a JHL7540 Thunderbolt controller and its NVM as TbtI2C reaches it over I2C
 * (address 0x40) through the scaler bridge; the command set is this project's own, not vendor
 * code. The first byte of a write is the command:
 *   0x00 status (read 1 byte: 0 ready, 0x80|code after a refused command: 1 not in NVM update
 *        mode, 2 bad offset/length, 3 bad checksum, 4 not erased, 5 authentication failed)
 *   0x01 version (read 2 bytes LE: the part's version= read as hex, e.g. 4300)
 *   0x10 erase [len LE32]: the staging NVM from 0 up to len rounded to 4 KiB
 *   0x11 write [offset LE32, n (1..64), n bytes, checksum]: the checksum makes the 8-bit sum of
 *        everything after the command byte 0; bits only 1 -> 0
 *   0x12 read [offset LE32, n]: the next read returns n staging bytes
 *   0x13 authenticate [len LE32, CRC-32 LE32]: the staged image (CRC over len bytes) becomes the
 *        active NVM (the rest erased), which is saved; the version becomes the 2 bytes at NVM
 *        offset 0x10 and the controller leaves NVM update mode.
 * Erase, write and authenticate need NVM update mode: DDC/CI category 1 (tbt) item 2 set to 1.
 * The staging NVM starts with stale contents (0x00).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define VER_OFS 0x10

typedef struct {
    unsigned char *stage, reg, status;
    unsigned roff, rlen;
} tbt;

static unsigned le32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (unsigned)b[3] << 24; }

static int refuse(tbt *s, int code) { s->status = 0x80 | code; return 0; }

static int tbt_write(sim_monitor *m, sim_part *p, const unsigned char *buf, int len)
{
    tbt *s = p->state;
    unsigned size = p->flash_size, a = len >= 5 ? le32(buf + 1) : 0;
    if (!s) {
        p->state = s = calloc(1, sizeof *s);
        s->stage = calloc(1, size);
    }
    s->reg = buf[0];
    if (len == 1)
        return s->reg > 0x01;
    int isp = p->item_len[2] > 0 && p->items[2][0] == 1;
    switch (s->reg) {
    case 0x10:
        if (len != 5)
            return 1;
        if (!isp)
            return refuse(s, 1);
        if (!a || a > size)
            return refuse(s, 2);
        a = (a + 0xFFF) & ~0xFFFu;
        memset(s->stage, 0xFF, a < size ? a : size);
        break;
    case 0x11: {
        unsigned n = len >= 6 ? buf[5] : 0;
        unsigned char sum = 0;
        if (!n || n > 64 || len != (int)n + 7)
            return 1;
        if (!isp)
            return refuse(s, 1);
        if (a > size - n)
            return refuse(s, 2);
        for (int i = 1; i < len; i++)
            sum += buf[i];
        if (sum)
            return refuse(s, 3);
        for (unsigned i = 0; i < n; i++)
            if ((s->stage[a + i] & buf[6 + i]) != buf[6 + i])
                return refuse(s, 4);
        for (unsigned i = 0; i < n; i++)
            s->stage[a + i] &= buf[6 + i];
        break;
    }
    case 0x12:
        if (len != 6)
            return 1;
        if (!buf[5] || buf[5] > 64 || a > size - buf[5])
            return refuse(s, 2);
        s->roff = a;
        s->rlen = buf[5];
        break;
    case 0x13:
        if (len != 9)
            return 1;
        if (!isp)
            return refuse(s, 1);
        if (a < VER_OFS + 2 || a > size)
            return refuse(s, 2);
        if (scaler_crc32(0, s->stage, a) != le32(buf + 5))
            return refuse(s, 5);
        memcpy(p->flash, s->stage, a);
        memset(p->flash + a, 0xFF, size - a);
        snprintf(p->version, sizeof p->version, "%02X%02X", p->flash[VER_OFS + 1], p->flash[VER_OFS]);
        p->items[2][0] = 0;
        sim_log("tbt: NVM of %u bytes authenticated, version %s", a, p->version);
        sim_save(m, p);
        break;
    default:
        return 1;
    }
    s->status = 0;
    return 0;
}

static int tbt_read(sim_monitor *m, sim_part *p, unsigned char *buf, int len)
{
    tbt *s = p->state;
    unsigned v;
    if (!s)
        return 1;
    switch (s->reg) {
    case 0x00:
        buf[0] = s->status;
        break;
    case 0x01:
        if (len > 2)
            return 1;
        v = strtoul(p->version, NULL, 16);
        buf[0] = v;
        if (len > 1)
            buf[1] = v >> 8;
        break;
    case 0x12:
        if (s->rlen == 0 || (unsigned)len > s->rlen)
            return 1;
        memcpy(buf, s->stage + s->roff, len);
        break;
    default:
        return 1;
    }
    return 0;
}

SIM_DEVICE(jhl7540) { .chip = "JHL7540", .addr = 0x40, .flash_size = 0x80000, .i2c_write = tbt_write, .i2c_read = tbt_read };
