/*
 * Stand-in for the Realtek hub HID library (RtHIDlib.dll), its secure block ISP part: the bridge
 * stages one 64 KiB block, checks its signature and programs it into the scaler behind it.
 * Not vendor code. Needs the open bridge with vendor commands on and high clock mode (else 1).
 * Signature of a block at target offset T: 16 uint32 LE words, word i = CRC-32 (zlib) of
 * key (64 bytes, the image's final 64) + T (uint32 LE) + bytes 4096*i..4096*i+4095 of the block.
 * The Realtek verify also checks the CRC-8 (poly 0x07, init 0) of the block; the MStar verify
 * sends the "SERDB" key as its command pool to open the scaler's port.
 * The target is the scaler part answering on the slave address; Realtek verify needs an RTD
 * chip, MStar verify any other. HID_i2cblockstatus byte 0: 0 done, 1 busy (once, after a
 * verify), 2 signature or CRC-8 wrong, 3 block outside the scaler flash, 4 no such scaler or
 * its port stays closed, 5 the scaler's read-back differs.
 */
#include <string.h>
#include "fwsim.h"

#define BLOCK 65536
#define SLICE 4096

static unsigned char stage[BLOCK];
static int high_clock, status, pending;

static sim_monitor *bridge(int need_clock)
{
    sim_rtk_state *s = sim_rtk();
    return s->m && !s->part && s->vdcmd && (high_clock || !need_clock) ? s->m : NULL;
}

int HID_enablehighclockmode(unsigned char on)
{
    if (!bridge(0))
        return 1;
    high_clock = on != 0;
    return 0;
}

int HID_i2cblockeraseflash(void)
{
    if (!bridge(1))
        return 1;
    memset(stage, 0xFF, BLOCK);
    status = pending = 0;
    return 0;
}

int HID_i2cblockwriteflash(unsigned addr, const unsigned char *buf, unsigned short len)
{
    if (!bridge(1) || !buf || addr + len > BLOCK)
        return 1;
    for (unsigned i = 0; i < len; i++)
        stage[addr + i] &= buf[i];
    return 0;
}

static int signed_ok(unsigned target, const unsigned char *key, const unsigned char *sig)
{
    unsigned char t[4] = { (unsigned char)target, (unsigned char)(target >> 8), (unsigned char)(target >> 16), (unsigned char)(target >> 24) };
    for (int i = 0; i < BLOCK / SLICE; i++) {
        unsigned crc = scaler_crc32(scaler_crc32(scaler_crc32(0, key, 64), t, 4), stage + i * SLICE, SLICE);
        const unsigned char *w = sig + 4 * i;
        if (crc != (w[0] | w[1] << 8 | w[2] << 16 | (unsigned)w[3] << 24))
            return 0;
    }
    return 1;
}

static int program(unsigned char slave8, int realtek, int port_ok, int sum_ok, unsigned target, const unsigned char *key, const unsigned char *sig)
{
    sim_monitor *m = bridge(1);
    sim_part *p = NULL;
    if (!m || !key || !sig)
        return 1;
    sim_lock();
    for (int i = 0; i < m->nparts; i++)
        if (!strcmp(m->parts[i].category, "scaler") && m->parts[i].addr == slave8 >> 1)
            p = &m->parts[i];
    if (!p || !port_ok || (strncmp(p->chip, "RTD", 3) == 0) != realtek)
        pending = 4;
    else if (!sum_ok || !signed_ok(target, key, sig))
        pending = 2;
    else if (!scaler_in_flash(p, target, BLOCK))
        pending = 3;
    else {
        scaler_erase(m, p, target, BLOCK);
        scaler_program(m, p, target, stage, BLOCK);
        pending = memcmp(p->flash + target, stage, BLOCK) ? 5 : 0;
        sim_save(m, p);
    }
    sim_unlock();
    status = 1;
    return 0;
}

int HID_RTK_i2cblockverify(unsigned char slave8, unsigned char speed, unsigned char crc8, unsigned char option,
                           unsigned offset, unsigned target, const unsigned char *key, const unsigned char *sig)
{
    unsigned char c = 0;
    (void)speed; (void)option; (void)offset;
    for (int i = 0; i < BLOCK; i++) {
        c ^= stage[i];
        for (int k = 0; k < 8; k++)
            c = c & 0x80 ? (unsigned char)(c << 1 ^ 0x07) : (unsigned char)(c << 1);
    }
    return program(slave8, 1, 1, c == crc8, target, key, sig);
}

int HID_MST_i2cblockverify(unsigned char slave8, unsigned char speed, unsigned char option, unsigned offset,
                           unsigned target, const unsigned char *pool, unsigned char pool_len,
                           const unsigned char *key, const unsigned char *sig)
{
    (void)speed; (void)option; (void)offset;
    return program(slave8, 0, pool && pool_len == 5 && !memcmp(pool, "SERDB", 5), 1, target, key, sig);
}

int HID_i2cblockstatus(unsigned char *st)
{
    if (!bridge(0) || !st)
        return 1;
    st[0] = (unsigned char)status;
    status = pending;
    return 0;
}
