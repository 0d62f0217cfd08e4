/*
 * Stand-in for the ISP port of the Realtek scalers on I2C (master scaler, or the RTD2176 slave
 * scaler), as RtkScaler speaks it, at the chip's address of the updater's create tables (vendor
 * ID 0x10, device IDs the same tables give); not vendor code. Flash 4 MiB.
 * The first byte written is the command, numbers big-endian:
 *   A1            read 2: vendor 0x10, device ID (answers outside ISP too)
 *   A0 55 AA      enter ISP; every command below is NACKed outside ISP
 *   A2 addr4      erase the sector (chip's erase unit) at a sector-aligned address
 *   A3 off2 data  load the page buffer (chip's page size)
 *   A4 addr4      program the page buffer at a page-aligned address (clears bits only), refill 0xFF
 *   A5 addr4 len4 read 4: CRC-32 (zlib) of that flash range
 *   A6 ..         leave ISP; the flash is saved
 * An address or length outside the flash is NACKed.
 * Also holds the scaler flash helpers the other scaler stand-ins share: the description key
 * scaler_stuck = <address> makes that byte of every scaler flash a dead cell reading 0x00.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define MIB (1 << 20)
#define VENDOR 0x10

unsigned scaler_crc32(unsigned crc, const unsigned char *p, long n)
{
    crc = ~crc;
    while (n--) {
        crc ^= *p++;
        for (int k = 0; k < 8; k++)
            crc = crc & 1 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
}

static void dead_cell(sim_monitor *m, sim_part *p)
{
    const char *s = sim_get(m, "scaler_stuck");
    long a = s ? strtol(s, NULL, 0) : -1;
    if (a >= 0 && a < p->flash_size)
        p->flash[a] = 0x00;
}

int scaler_in_flash(sim_part *p, long addr, long len)
{
    return p && p->flash && addr >= 0 && len >= 0 && addr + len <= p->flash_size;
}

int scaler_erase(sim_monitor *m, sim_part *p, long addr, long len)
{
    if (!scaler_in_flash(p, addr, len))
        return -1;
    memset(p->flash + addr, 0xFF, len);
    dead_cell(m, p);
    return 0;
}

int scaler_program(sim_monitor *m, sim_part *p, long addr, const unsigned char *d, long len)
{
    if (!scaler_in_flash(p, addr, len))
        return -1;
    for (long i = 0; i < len; i++)
        p->flash[addr + i] &= d[i];
    dead_cell(m, p);
    return 0;
}

static const struct rtk_chip {
    const char *chip;
    unsigned char id, page_units, erase_units;
} chips[] = {
    { "RTD2535RM-VDL-CG", 0x19, 1, 1 }, { "RTD2775TZ-VDL-CG", 0x19, 1, 1 },
    { "RTD2797KP-VDL-CG", 0x28, 1, 1 }, { "RTD2797P-VDL-CG", 0x28, 1, 1 },
    { "RTD2775YT-VDL-CG", 0x26, 1, 1 }, { "RTD2717KDL-VDL-CG", 0xE3, 1, 4 },
    { "RTD2176-VDL-CG", 0x3F, 1, 1 }, { "RTD2788AR-VDL-CG", 0xE3, 1, 4 },
    { "RTD2798KP-VDL-CG", 0x54, 1, 1 },
};

typedef struct {
    const struct rtk_chip *c;
    int isp, rdlen;
    unsigned char rd[4], page[256 * 4];
} rtk_state;

static unsigned be(const unsigned char *b)
{
    return (unsigned)b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
}

static rtk_state *state(sim_part *p)
{
    rtk_state *s = p->state;
    if (!s && (s = p->state = calloc(1, sizeof *s)))
        for (unsigned i = 0; i < sizeof chips / sizeof *chips; i++)
            if (!strcmp(chips[i].chip, p->chip))
                s->c = &chips[i];
    return s;
}

static int rtk_write(sim_monitor *m, sim_part *p, const unsigned char *b, int len)
{
    rtk_state *s = state(p);
    if (!s || !s->c)
        return 1;
    int page = s->c->page_units * 256, sector = s->c->erase_units * 4096;
    s->rdlen = 0;
    if (b[0] == 0xA1) {
        s->rd[0] = VENDOR;
        s->rd[1] = s->c->id;
        s->rdlen = 2;
        return 0;
    }
    if (b[0] == 0xA0) {
        if (len != 3 || b[1] != 0x55 || b[2] != 0xAA)
            return 1;
        s->isp = 1;
        memset(s->page, 0xFF, sizeof s->page);
        return 0;
    }
    if (!s->isp)
        return 1;
    switch (b[0]) {
    case 0xA2:
        return len != 5 || be(b + 1) % sector || scaler_erase(m, p, be(b + 1), sector);
    case 0xA3: {
        int off = b[1] << 8 | b[2];
        if (len < 3 || off + len - 3 > page)
            return 1;
        memcpy(s->page + off, b + 3, len - 3);
        return 0;
    }
    case 0xA4:
        if (len != 5 || be(b + 1) % page || scaler_program(m, p, be(b + 1), s->page, page))
            return 1;
        memset(s->page, 0xFF, sizeof s->page);
        return 0;
    case 0xA5: {
        if (len != 9 || !scaler_in_flash(p, be(b + 1), be(b + 5)))
            return 1;
        unsigned crc = scaler_crc32(0, p->flash + be(b + 1), be(b + 5));
        for (int i = 0; i < 4; i++)
            s->rd[i] = crc >> (24 - 8 * i);
        s->rdlen = 4;
        return 0;
    }
    case 0xA6:
        s->isp = 0;
        sim_save(m, p);
        return 0;
    }
    return 1;
}

static int rtk_read(sim_monitor *m, sim_part *p, unsigned char *b, int len)
{
    rtk_state *s = state(p);
    (void)m;
    if (!s || !s->rdlen || len > s->rdlen)
        return 1;
    memcpy(b, s->rd, len);
    s->rdlen = 0;
    return 0;
}

#define RTK(var, name, address) \
    SIM_DEVICE(var) { .chip = name, .addr = address, .flash_size = 4 * MIB, .i2c_write = rtk_write, .i2c_read = rtk_read }

RTK(rtd2535rm, "RTD2535RM-VDL-CG", 0x29);
RTK(rtd2775tz, "RTD2775TZ-VDL-CG", 0x29);
RTK(rtd2797kp, "RTD2797KP-VDL-CG", 0x38);
RTK(rtd2797p, "RTD2797P-VDL-CG", 0x38);
RTK(rtd2775yt, "RTD2775YT-VDL-CG", 0x36);
RTK(rtd2717, "RTD2717KDL-VDL-CG", 0x0A);
RTK(rtd2176, "RTD2176-VDL-CG", 0x4F);
RTK(rtd2788ar, "RTD2788AR-VDL-CG", 0x02);
RTK(rtd2798kp, "RTD2798KP-VDL-CG", 0x64);
