/*
 * Stand-in for the serial-debug ISP port of the MStar scalers on I2C (0x49, or the part's addr=)
 * and the 8 MiB SPI NOR flash behind it, as MStarTsumG speaks it; not vendor code.
 * Port: "SERDB" opens it (everything else is NACKed while closed); 10 + bytes selects the flash
 * and shifts the bytes out; 11 then a read shifts bytes in; 12 deselects the flash, which runs
 * the command; 24 closes the port and saves the flash.
 * Flash (JEDEC): 9F ID (C8 40 log2 size), 05 status (WIP bit 0, WEL bit 1, BP bits 2-4, set at
 * power-up), 06/04 write enable/disable, 01 write status, D8/C7 erase 64K/chip, 02 page
 * program (wraps in its 256-byte page, clears bits only), 03 read. Like a real flash, a write
 * without WEL or under BP is ignored; unlike one, an address beyond the flash is NACKed.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define MIB (1 << 20)

typedef struct {
    int open, selected, txlen, rdpos, busy;
    unsigned char sr, tx[4 + 256];
} mstar_state;

static int log2i(int n)
{
    int l = 0;
    while ((1 << (l + 1)) <= n)
        l++;
    return l;
}

static long addr24(const mstar_state *s)
{
    return (long)s->tx[1] << 16 | s->tx[2] << 8 | s->tx[3];
}

/* runs the selected command when the flash is deselected; non-zero = NACK */
static int run(sim_monitor *m, sim_part *p, mstar_state *s)
{
    int wel = s->sr & 2, prot = s->sr & 0x1C, r = 0;
    long a = addr24(s);
    switch (s->tx[0]) {
    case 0x06: s->sr |= 2; return 0;
    case 0x04: s->sr &= ~2; return 0;
    case 0x01:
        if (wel && s->txlen >= 2)
            s->sr = (s->sr & 3) | (s->tx[1] & 0x1C);
        break;
    case 0xC7:
        if (wel && !prot)
            r = scaler_erase(m, p, 0, p->flash_size);
        break;
    case 0xD8:
        if (s->txlen != 4 || !scaler_in_flash(p, a, 1))
            return 1;
        if (wel && !prot)
            r = scaler_erase(m, p, a - a % 65536, 65536);
        break;
    case 0x02:
        if (s->txlen < 5 || !scaler_in_flash(p, a, 1))
            return 1;
        for (int i = 0; wel && !prot && i < s->txlen - 4; i++)
            r |= scaler_program(m, p, (a & ~0xFFL) | ((a + i) & 0xFF), s->tx + 4 + i, 1);
        break;
    default:
        return 0;
    }
    s->sr &= ~2;
    s->busy = 2;
    return r != 0;
}

static int mstar_write(sim_monitor *m, sim_part *p, const unsigned char *b, int len)
{
    mstar_state *s = p->state;
    if (!s && (s = p->state = calloc(1, sizeof *s)))
        s->sr = 0x1C;
    if (!s)
        return 1;
    if (len == 5 && !memcmp(b, "SERDB", 5)) {
        s->open = 1;
        s->selected = 0;
        return 0;
    }
    if (!s->open)
        return 1;
    switch (b[0]) {
    case 0x10:
        if (!s->selected)
            s->txlen = s->rdpos = 0;
        if (s->txlen + len - 1 > (int)sizeof s->tx)
            return 1;
        memcpy(s->tx + s->txlen, b + 1, len - 1);
        s->txlen += len - 1;
        s->selected = 1;
        return 0;
    case 0x11:
        return !s->selected || !s->txlen;
    case 0x12: {
        int r = s->selected && s->txlen ? run(m, p, s) : 0;
        s->selected = 0;
        return r;
    }
    case 0x24:
        s->open = s->selected = 0;
        sim_save(m, p);
        return 0;
    }
    return 1;
}

static int mstar_read(sim_monitor *m, sim_part *p, unsigned char *b, int len)
{
    mstar_state *s = p->state;
    (void)m;
    if (!s || !s->open || !s->selected || !s->txlen)
        return 1;
    for (int i = 0; i < len; i++, s->rdpos++) {
        switch (s->tx[0]) {
        case 0x9F: {
            unsigned char id[3] = { 0xC8, 0x40, (unsigned char)log2i(p->flash_size) };
            b[i] = s->rdpos < 3 ? id[s->rdpos] : 0xFF;
            break;
        }
        case 0x05:
            b[i] = s->sr | (s->busy > 0);
            if (s->busy > 0)
                s->busy--;
            break;
        case 0x03:
            if (s->txlen != 4 || !scaler_in_flash(p, addr24(s) + s->rdpos, 1))
                return 1;
            b[i] = p->flash[addr24(s) + s->rdpos];
            break;
        default:
            return 1;
        }
    }
    return 0;
}

#define MSTAR(var, name) \
    SIM_DEVICE(var) { .chip = name, .addr = 0x49, .flash_size = 8 * MIB, .i2c_write = mstar_write, .i2c_read = mstar_read }

MSTAR(tsumop38gus, "TSUMOP38GUS-L");
MSTAR(tsumop48gms, "TSUMOP48GMS-3");
MSTAR(mst9u31n, "MST9U31N");
MSTAR(mst9u13v4, "MST9U13V4-3");
MSTAR(mst9u14v5, "MST9U14V5");
MSTAR(mt9800usttmc, "MT9800USTTMC");
MSTAR(mst9u03rn, "MST9U03RN-3");
MSTAR(mst9u03d, "MST9U03D-3");
