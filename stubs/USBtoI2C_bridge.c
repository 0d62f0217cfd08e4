/*
 * Stand-in for the Microchip hub's USB-to-I2C library (USBtoI2C.dll): the entry points
 * MchpHidDevice and RtkHidDevice call, over the simulated monitors. Not vendor code.
 * Devices are found by USB VID/PID whatever the bridge type, so the scan also counts the Realtek
 * bridges RtkHidDevice looks for. Slave addresses are 8-bit; the transfer calls return 0 on
 * success, 1 for a NACK, 2 for a bad length, 3 for a handle that is not open.
 */
#include "fwsim.h"

#define MAX_TRANSFER 512

unsigned char ScanDevicesWithID(unsigned short vid, unsigned short pid, int *count)
{
    int n = sim_count_bridge(NULL, vid, pid);
    if (count)
        *count = n;
    return n > 0;
}

void *OpenDeviceWithID(unsigned short vid, unsigned short pid, int index, unsigned char speed)
{
    sim_monitor *m = sim_find_bridge(NULL, vid, pid, index);
    sim_log("USBtoI2C open %04X:%04X #%d speed %d: %s", vid, pid, index, speed, m ? m->name : "none");
    return m ? sim_handle_open(m) : NULL;
}

unsigned char CloseDevice(void *h)
{
    return sim_handle_close(h) == 0;
}

/* Every call is one whole bus transfer; start/stop/NACK framing needs no state here. */
static unsigned transfer(void *h, int read, unsigned char addr, unsigned char *buf, unsigned len)
{
    sim_monitor *m = sim_handle_monitor(h);
    if (!m)
        return 3;
    if (len > MAX_TRANSFER || (read && !len))
        return 2;
    return (read ? sim_i2c_read(m, addr >> 1, buf, (int)len) : sim_i2c_write(m, addr >> 1, buf, (int)len)) ? 1 : 0;
}

unsigned I2CTransfer(void *h, unsigned char read, unsigned char addr, unsigned char *buf, unsigned len,
                     unsigned char start, unsigned char stop, unsigned char nack)
{
    (void)start; (void)stop; (void)nack;
    return transfer(h, read, addr, buf, len);
}

unsigned ReadI2C(void *h, unsigned char addr, unsigned char *buf, unsigned len)
{
    return transfer(h, 1, addr, buf, len);
}

unsigned WriteI2C(void *h, unsigned char addr, unsigned char *buf, unsigned len)
{
    return transfer(h, 0, addr, buf, len);
}
