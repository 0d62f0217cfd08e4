/*
 * Stand-in for the M841LGCAE NuMicro ISP loader on I2C, as NumicroMcu speaks it; not vendor code.
 * It answers on 0x60 (main, function 1) or the part's addr= (0x70 for the secondary, function 2).
 * Packets are 64 bytes: command (LE32), packet number (LE32), 56 data bytes; the answer is the
 * 16-bit sum of the command packet (LE16), 0, packet number + 1 (LE32) and 56 data bytes. After
 * CONNECT (0xAE) each packet number must be the last answer's + 1. GET_DEVICEID 0xB1, GET_FWVER
 * 0xA6 (the version text), UPDATE_APROM 0xA0 (start, length, 48 bytes; erases the 2 KiB pages it
 * covers) followed by packets of command 0 with 56 bytes each, WRITE_CHECKSUM 0xC9 (length and
 * 16-bit byte sum of the update, checked against the flash), RUN_APROM 0xAB (no answer).
 * A refused packet gets no answer: the next read is NACKed. APROM is 256 KiB. Its last data byte
 * ends a write sequence: the flash is saved and the part reports the version at APROM 0x200.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define PAGE 2048

typedef struct {
    int connected, has_answer;
    unsigned packno, start, total, next, left;
    unsigned char answer[64];
} isp_state;

static unsigned le32(const unsigned char *b)
{
    return b[0] | b[1] << 8 | b[2] << 16 | (unsigned)b[3] << 24;
}

static void program(sim_monitor *m, sim_part *p, isp_state *s, const unsigned char *b, unsigned n)
{
    n = n < s->left ? n : s->left;
    memcpy(p->flash + s->next, b, n);
    s->next += n;
    if (!(s->left -= n)) {
        usb_flashed_version(p, 0);
        sim_save(m, p);
    }
}

static int isp_write(sim_monitor *m, sim_part *p, const unsigned char *b, int n)
{
    isp_state *s = p->state ? p->state : (p->state = calloc(1, sizeof(isp_state)));
    unsigned cmd, no, start, total, sum = 0, i;
    unsigned char *a = s->answer;
    if (n < 64)
        return 0;                       /* a bare register byte starts no packet */
    s->has_answer = 0;
    cmd = le32(b);
    no = le32(b + 4);
    if (n != 64 || (cmd != 0xAE && (!s->connected || no != s->packno)))
        return 0;
    memset(a, 0, 64);
    switch (cmd) {
    case 0xAE:
        s->connected = 1;
        s->left = 0;
        break;
    case 0xB1:
        memcpy(a + 8, "\x41\x08\x4C\x00", 4);
        break;
    case 0xA6:
        strncpy((char *)a + 8, p->version, 56);
        break;
    case 0xA0:
        start = le32(b + 8);
        total = le32(b + 12);
        if (start % PAGE || !total || total > (unsigned)p->flash_size || start + total > (unsigned)p->flash_size)
            return 0;
        i = (start + total + PAGE - 1) / PAGE * PAGE;
        memset(p->flash + start, 0xFF, (i < (unsigned)p->flash_size ? i : (unsigned)p->flash_size) - start);
        s->next = s->start = start;
        s->left = s->total = total;
        program(m, p, s, b + 16, 48);
        break;
    case 0x00:
        if (!s->left)
            return 0;
        program(m, p, s, b + 8, 56);
        break;
    case 0xC9:
        for (i = 0; i < s->total; i++)
            sum += p->flash[s->start + i];
        if (s->left || le32(b + 8) != s->total || le32(b + 12) != (sum & 0xFFFF))
            return 0;
        break;
    case 0xAB:
        s->connected = 0;
        return 0;
    default:
        return 0;
    }
    for (sum = 0, i = 0; i < 64; i++)
        sum += b[i];
    a[0] = sum;
    a[1] = sum >> 8;
    a[4] = no + 1;
    a[5] = (no + 1) >> 8;
    a[6] = (no + 1) >> 16;
    a[7] = (no + 1) >> 24;
    s->packno = no + 2;
    s->has_answer = 1;
    return 0;
}

static int isp_read(sim_monitor *m, sim_part *p, unsigned char *b, int n)
{
    isp_state *s = p->state;
    if (!s || !s->has_answer || n > 64)
        return 1;
    memcpy(b, s->answer, n);
    s->has_answer = 0;
    return 0;
}

SIM_DEVICE(numicro_device) {
    .chip = "M841LGCAE",
    .addr = 0x60,
    .flash_size = 0x40000,
    .i2c_write = isp_write,
    .i2c_read = isp_read,
};
