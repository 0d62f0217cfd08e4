/*
 * Stand-in for the TUSB8044 hub's USB-to-I2C library (TUSB8044_I2C_API.dll): the entry points
 * TiHidDevice calls, over the simulated monitors with a TI bridge. Not vendor code.
 * Slave addresses are 8-bit (7-bit address << 1); every call returns 0 on success.
 */
#include <stdio.h>
#include <stdlib.h>
#include "fwsim.h"

#define MAX_TRANSFER 256
#define ERR_CLOSED -1
#define ERR_NACK 1
#define ERR_LENGTH 2

static sim_monitor *open_mon;

int AvailableDevices(void)
{
    return sim_count_bridge("TI", 0, 0);
}

int GetHIDDev(char *path, int index)
{
    sim_monitor *m = sim_find_bridge("TI", 0, 0, index);
    if (!m || !path)
        return -1;
    sprintf(path, "\\\\?\\hid#vid_%04x&pid_%04x&mi_03#%d&0000", m->vid, m->pid, index);
    return 0;
}

int OpenDevice(int index)
{
    sim_lock();
    open_mon = sim_find_bridge("TI", 0, 0, index);
    sim_unlock();
    return open_mon ? 0 : -1;
}

int CloseDevice(void)
{
    sim_lock();
    int r = open_mon ? 0 : -1;
    open_mon = NULL;
    sim_unlock();
    return r;
}

int SetI2CLowSpeed(int low)
{
    sim_log("TI bridge: %s speed", low ? "standard" : "fast");
    return open_mon ? 0 : ERR_CLOSED;
}

static int transfer(int write, unsigned char slave, unsigned char *buf, int len)
{
    int r;
    sim_lock();
    if (!open_mon)
        r = ERR_CLOSED;
    else if (len > MAX_TRANSFER)
        r = ERR_LENGTH;
    else if (write)
        r = sim_i2c_write(open_mon, slave >> 1, buf, len) ? ERR_NACK : 0;
    else
        r = sim_i2c_read(open_mon, slave >> 1, buf, len) ? ERR_NACK : 0;
    sim_unlock();
    return r;
}

int WriteI2C(unsigned char slave, unsigned char *buf, unsigned short len)
{
    return transfer(1, slave, buf, len);
}

/* the bus stays claimed until the read that follows; the simulation has no other master */
int WriteI2CBufNoStop(unsigned char slave, unsigned char *buf, unsigned short len)
{
    return transfer(1, slave, buf, len);
}

int ReadI2C(unsigned char slave, unsigned char *buf, unsigned short len)
{
    return transfer(0, slave, buf, len);
}

int SubReadI2C(unsigned char slave, unsigned short sub, unsigned char *buf, unsigned char addr_len, unsigned short len)
{
    unsigned char a[2] = { (unsigned char)(sub >> 8), (unsigned char)sub };
    if (addr_len < 1 || addr_len > 2)
        return ERR_LENGTH;
    sim_lock();
    int r = transfer(1, slave, a + 2 - addr_len, addr_len);
    if (!r)
        r = transfer(0, slave, buf, len);
    sim_unlock();
    return r;
}

int GetDeviceReleaseNum(void)
{
    const char *rel = open_mon ? sim_get(open_mon, "release") : NULL;
    return !open_mon ? -1 : rel ? (int)strtol(rel, NULL, 0) : 0x0100;
}
