/*
 * Stand-in for the Microchip secure ISP library (MCHP_ISP_API.dll): opens the firmware container
 * and writes its chunks through the MCHP_SEC bridge (handle from USBtoI2C) into the monitor's
 * master scaler flash; not vendor code.
 * Container: "MCHS", uint32 LE count, then per firmware uint32 LE SPI address, uint32 LE length L,
 * L bytes, uint32 LE CRC-32 (zlib) of them; a bad magic, length or CRC refuses it. Chunks are
 * 4096 bytes (the last padded with 0xFF) at SPI address + 4096 * chunk; writing one erases its
 * 4 KiB sector, so chunk addresses must be sector-aligned and inside the flash.
 * Calls return 0 on success, except the ones returning a count or an address.
 */
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define CHUNK 4096
#define MAX_FW 16

static struct { unsigned addr, len; unsigned char *data; } fws[MAX_FW];
static unsigned nfw;
static unsigned char *image;
static void *handle;
static sim_monitor *isp_mon;

static unsigned le(const unsigned char *b)
{
    return b[0] | b[1] << 8 | b[2] << 16 | (unsigned)b[3] << 24;
}

void QCloseFirmwareImage_API(void)
{
    free(image);
    image = NULL;
    nfw = 0;
}

unsigned QOpenFirmwareImage_API(const unsigned char *buf, unsigned size)
{
    QCloseFirmwareImage_API();
    if (!buf || size < 8 || memcmp(buf, "MCHS", 4) || le(buf + 4) == 0 || le(buf + 4) > MAX_FW || !(image = malloc(size)))
        return 1;
    memcpy(image, buf, size);
    unsigned n = le(buf + 4), pos = 8;
    for (nfw = 0; nfw < n; nfw++) {
        unsigned len = pos + 8 <= size ? le(image + pos + 4) : ~0u;
        if (len > size || pos + 12 + len > size || scaler_crc32(0, image + pos + 8, len) != le(image + pos + 8 + len)) {
            sim_log("MCHP ISP: firmware %u of the container refused", nfw);
            QCloseFirmwareImage_API();
            return 1;
        }
        fws[nfw].addr = le(image + pos);
        fws[nfw].len = len;
        fws[nfw].data = image + pos + 8;
        pos += 12 + len;
    }
    return 0;
}

unsigned QGetFirmwareActualBytes(unsigned fw)
{
    return fw < nfw ? fws[fw].len : 0;
}

unsigned QGetOriginalFirmWare(unsigned fw, unsigned char *buf)
{
    if (fw >= nfw || !buf)
        return 1;
    memcpy(buf, fws[fw].data, fws[fw].len);
    return 0;
}

unsigned QGetFirmwareTotalChunks(unsigned fw)
{
    return fw < nfw ? (fws[fw].len + CHUNK - 1) / CHUNK : 0;
}

static unsigned chunk_len(unsigned fw, unsigned c)
{
    if (c >= QGetFirmwareTotalChunks(fw))
        return 0;
    return fws[fw].len - c * CHUNK < CHUNK ? fws[fw].len - c * CHUNK : CHUNK;
}

unsigned QGetSPIAddrOfThisChunk_API(unsigned fw, unsigned c)
{
    return fw < nfw ? fws[fw].addr + c * CHUNK : 0;
}

void QSetHIDHandle(void *h)
{
    handle = h;
}

/* the master scaler behind the bridge handle last set, NULL when it is not an open MCHP_SEC one */
static sim_part *scaler(sim_monitor **mp)
{
    sim_monitor *m = sim_handle_monitor(handle);
    if (!m || strcmp(m->bridge, "MCHP_SEC"))
        return NULL;
    *mp = m;
    return sim_part_get(m, "scaler", 0);
}

unsigned QEnterISPModeCmd_API(void)
{
    sim_monitor *m;
    if (!scaler(&m))
        return 1;
    isp_mon = m;
    return 0;
}

unsigned QExitISPModeCmd_API(void)
{
    sim_monitor *m;
    sim_part *p = scaler(&m);
    if (!p || m != isp_mon)
        return 1;
    sim_save(m, p);
    isp_mon = NULL;
    return 0;
}

unsigned QSendScalarWriteSPIDataCommand_API(unsigned fw, unsigned c)
{
    sim_monitor *m;
    sim_part *p = scaler(&m);
    unsigned n = chunk_len(fw, c), a = QGetSPIAddrOfThisChunk_API(fw, c);
    if (!p || m != isp_mon || !n || a % CHUNK)
        return 1;
    sim_lock();
    int r = scaler_erase(m, p, a, CHUNK) || scaler_program(m, p, a, fws[fw].data + c * CHUNK, n);
    sim_unlock();
    return r;
}

/* reads the chunks back into buf (total * 4096 bytes) and compares their CRC with the image's */
unsigned QCheckIsFirmwareCorrect_API(unsigned fw, unsigned start, unsigned total, unsigned char *buf)
{
    sim_monitor *m;
    sim_part *p = scaler(&m);
    unsigned flash_crc = 0, image_crc = 0;
    if (!p || m != isp_mon || !buf || !total || start + total > QGetFirmwareTotalChunks(fw))
        return 1;
    for (unsigned c = start; c < start + total; c++) {
        unsigned n = chunk_len(fw, c), a = QGetSPIAddrOfThisChunk_API(fw, c);
        unsigned char *out = buf + (c - start) * CHUNK;
        if (!scaler_in_flash(p, a, n))
            return 1;
        memset(out, 0xFF, CHUNK);
        memcpy(out, p->flash + a, n);
        flash_crc = scaler_crc32(flash_crc, out, n);
        image_crc = scaler_crc32(image_crc, fws[fw].data + c * CHUNK, n);
    }
    return flash_crc != image_crc;
}
